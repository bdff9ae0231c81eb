namespace SyncPlaylistMySql.WCFService.Entities
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.Serialization;
    
    
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="ResponseMessage", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMySql.WCFService.Entities")]
    [KnownTypeAttribute(typeof(ResponseMessageTrackList))]
    [KnownTypeAttribute(typeof(ResponseMessageUser))]
    [KnownTypeAttribute(typeof(ResponseMessagePlaylist))]
    [KnownTypeAttribute(typeof(ResponseMessageTrack))]
    [KnownTypeAttribute(typeof(ResponseMessagePlaylistList))]
    [KnownTypeAttribute(typeof(ResponseMessageEmailConfirm))]
    [KnownTypeAttribute(typeof(ResponseMessageRecoveryPassword))]
    [KnownTypeAttribute(typeof(ResponseMessageToken))]
    [KnownTypeAttribute(typeof(ResponseMessageLastModified))]
    public class ResponseMessage : object,     System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        private ResponseCodeType CodeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public ResponseCodeType Code
        {
            get
            {
                return this.CodeField;
            }
            set
            {
                this.CodeField = value;
            }
        }
    }
}
