namespace SyncPlaylistMySql.WCFService.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseMessagePlaylist", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Ent" +
        "ities")]
    public class ResponseMessagePlaylist : SyncPlaylistMySql.WCFService.Entities.ResponseMessage {
        
        private SyncPlaylistMysql.Domain.Entities.Playlist EntryField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SyncPlaylistMysql.Domain.Entities.Playlist Entry {
            get {
                return this.EntryField;
            }
            set {
                this.EntryField = value;
            }
        }
    }
}
