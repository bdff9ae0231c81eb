namespace SyncPlaylistMySql.WCFService.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseMessageRecoveryPassword", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Entit" +
        "ies")]
    public class ResponseMessageRecoveryPassword : SyncPlaylistMySql.WCFService.Entities.ResponseMessage {
    }
}
