namespace SyncPlaylistMySql.WCFService.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseMessageEmailConfirm", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Entit" +
        "ies")]
    public class ResponseMessageEmailConfirm : SyncPlaylistMySql.WCFService.Entities.ResponseMessage {
        
        private string AuthUrlField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AuthUrl {
            get {
                return this.AuthUrlField;
            }
            set {
                this.AuthUrlField = value;
            }
        }
    }
}
