namespace System.Data.Objects.DataClasses {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="EntityReferenceOfPlaylistJ7tFsQJv", Namespace="http://schemas.datacontract.org/2004/07/System.Data.Objects.DataClasses", IsReference=true)]
    public class EntityReferenceOfPlaylistJ7tFsQJv : System.Data.Objects.DataClasses.EntityReference {
    }
}
