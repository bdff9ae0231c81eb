namespace SyncPlaylistMysql.Domain.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Track", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMysql.Domain.Entitie" +
        "s", IsReference=true)]
    public class Track : System.Data.Objects.DataClasses.EntityObject {
        
        private string AlbumMbidField;
        
        private string AlbumNameField;
        
        private System.Nullable<int> AlbumYearField;
        
        private string ArtistMbidField;
        
        private string ArtistNameField;
        
        private System.Nullable<int> DurationField;
        
        private string GuidField;
        
        private double LastModificationTimeField;
        
        private string NameField;
        
        private System.Nullable<int> NumberField;
        
        private SyncPlaylistMysql.Domain.Entities.Playlist PlaylistField;
        
        private string PlaylistIDField;
        
        private System.Data.Objects.DataClasses.EntityReferenceOfPlaylistJ7tFsQJv PlaylistReferenceField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AlbumMbid {
            get {
                return this.AlbumMbidField;
            }
            set {
                this.AlbumMbidField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AlbumName {
            get {
                return this.AlbumNameField;
            }
            set {
                this.AlbumNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> AlbumYear {
            get {
                return this.AlbumYearField;
            }
            set {
                this.AlbumYearField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ArtistMbid {
            get {
                return this.ArtistMbidField;
            }
            set {
                this.ArtistMbidField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ArtistName {
            get {
                return this.ArtistNameField;
            }
            set {
                this.ArtistNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> Duration {
            get {
                return this.DurationField;
            }
            set {
                this.DurationField = value;
            }
        }
        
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
        public SyncPlaylistMysql.Domain.Entities.Playlist Playlist {
            get {
                return this.PlaylistField;
            }
            set {
                this.PlaylistField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PlaylistID {
            get {
                return this.PlaylistIDField;
            }
            set {
                this.PlaylistIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Data.Objects.DataClasses.EntityReferenceOfPlaylistJ7tFsQJv PlaylistReference {
            get {
                return this.PlaylistReferenceField;
            }
            set {
                this.PlaylistReferenceField = value;
            }
        }
    }
}
