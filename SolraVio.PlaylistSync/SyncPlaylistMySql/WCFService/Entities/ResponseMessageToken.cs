namespace SyncPlaylistMySql.WCFService.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseMessageToken", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Enti" +
        "ties")]
    public class ResponseMessageToken : SyncPlaylistMySql.WCFService.Entities.ResponseMessage {
        
        private SyncPlaylistMySql.WCFService.Infrastructure.Token EntryField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SyncPlaylistMySql.WCFService.Infrastructure.Token Entry {
            get {
                return this.EntryField;
            }
            set {
                this.EntryField = value;
            }
        }
    }
}
