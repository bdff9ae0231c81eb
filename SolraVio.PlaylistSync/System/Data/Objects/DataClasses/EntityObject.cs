namespace System.Data.Objects.DataClasses {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="EntityObject", Namespace="http://schemas.datacontract.org/2004/07/System.Data.Objects.DataClasses", IsReference=true)]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.Playlist))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.User))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SyncPlaylistMysql.Domain.Entities.Track))]
    public class EntityObject : System.Data.Objects.DataClasses.StructuralObject {
        
        private System.Data.EntityKey EntityKeyField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Data.EntityKey EntityKey {
            get {
                return this.EntityKeyField;
            }
            set {
                this.EntityKeyField = value;
            }
        }
    }
}
