namespace SyncPlaylistMySql.WCFService.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseMessageTrackList", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Entit" +
        "ies")]
    public class ResponseMessageTrackList : SyncPlaylistMySql.WCFService.Entities.ResponseMessage {
        
        private SyncPlaylistMysql.Domain.Entities.Track[] EntryField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SyncPlaylistMysql.Domain.Entities.Track[] Entry {
            get {
                return this.EntryField;
            }
            set {
                this.EntryField = value;
            }
        }
    }
}
