namespace SyncPlaylistMysql.Domain.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Playlist", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMysql.Domain.Entiti" +
        "es", IsReference=true)]
    public class Playlist : System.Data.Objects.DataClasses.EntityObject {
        
        private string GuidField;
        
        private double LastModificationTimeField;
        
        private string NameField;
        
        private System.Nullable<int> NumberField;
        
        private int TrackCountField;
        
        private SyncPlaylistMysql.Domain.Entities.User[] UserField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Guid {
            get {
                return this.GuidField;
            }
            set {
                this.GuidField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double LastModificationTime {
            get {
                return this.LastModificationTimeField;
            }
            set {
                this.LastModificationTimeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.NameField;
            }
            set {
                this.NameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> Number {
            get {
                return this.NumberField;
            }
            set {
                this.NumberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TrackCount {
            get {
                return this.TrackCountField;
            }
            set {
                this.TrackCountField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SyncPlaylistMysql.Domain.Entities.User[] User {
            get {
                return this.UserField;
            }
            set {
                this.UserField = value;
            }
        }
    }
}
