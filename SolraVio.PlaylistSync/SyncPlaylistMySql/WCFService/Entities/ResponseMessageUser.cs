namespace SyncPlaylistMySql.WCFService.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseMessageUser", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Enti" +
        "ties")]
    public class ResponseMessageUser : SyncPlaylistMySql.WCFService.Entities.ResponseMessage {
        
        private SyncPlaylistMysql.Domain.Entities.User EntryField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SyncPlaylistMysql.Domain.Entities.User Entry {
            get {
                return this.EntryField;
            }
            set {
                this.EntryField = value;
            }
        }
    }
}
