namespace SyncPlaylistMysql.Domain.Entities {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="User", Namespace="http://schemas.datacontract.org/2004/07/SyncPlaylistMysql.Domain.Entitie" +
        "s", IsReference=true)]
    public class User : System.Data.Objects.DataClasses.EntityObject {
        
        private string AuthUrlField;
        
        private System.Nullable<int> IsConfirmedField;
        
        private double LastModificationTimeField;
        
        private string LoginField;
        
        private string PasswordField;
        
        private int PlaylistCountField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AuthUrl {
            get {
                return this.AuthUrlField;
            }
            set {
                this.AuthUrlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> IsConfirmed {
            get {
                return this.IsConfirmedField;
            }
            set {
                this.IsConfirmedField = value;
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
        public string Login {
            get {
                return this.LoginField;
            }
            set {
                this.LoginField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Password {
            get {
                return this.PasswordField;
            }
            set {
                this.PasswordField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PlaylistCount {
            get {
                return this.PlaylistCountField;
            }
            set {
                this.PlaylistCountField = value;
            }
        }
    }
}
