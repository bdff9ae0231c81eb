namespace SyncPlaylistMySql.WCFService.Entities
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.Serialization;
    
    
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="ResponseMessageLastModified", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Entities" +
        "")]
    public class ResponseMessageLastModified : ResponseMessage
    {
        private double LastModificationTimeField;
        
        [DataMemberAttribute()]
        public double LastModificationTime
        {
            get
            {
                return this.LastModificationTimeField;
            }
            set
            {
                this.LastModificationTimeField = value;
            }
        }
    }
}
