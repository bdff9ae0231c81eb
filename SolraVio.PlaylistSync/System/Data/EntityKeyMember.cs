namespace System.Data {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="EntityKeyMember", Namespace="http://schemas.datacontract.org/2004/07/System.Data")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.EntityKeyMember[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.EntityKey))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.Objects.DataClasses.EntityObject))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.Objects.DataClasses.StructuralObject))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.Objects.DataClasses.EntityReferenceOfPlaylistJ7tFsQJv))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.Objects.DataClasses.EntityReference))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.Objects.DataClasses.RelatedEnd))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.Playlist))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.Playlist[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.User))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.User[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.Track))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.Track[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Infrastructure.Token))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessage))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseCodeType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessageToken))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessageUser))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessageRecoveryPassword))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylistList))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylist))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrackList))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrack))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessageLastModified))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMySql.WCFService.Entities.ResponseMessageEmailConfirm))]
    public class EntityKeyMember : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string KeyField;
        
        private object ValueField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Key {
            get {
                return this.KeyField;
            }
            set {
                this.KeyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public object Value {
            get {
                return this.ValueField;
            }
            set {
                this.ValueField = value;
            }
        }
    }
}
