namespace PririVik.Core.Control.Service_References.NteServiceReference {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="OperationResults", Namespace="http://schemas.datacontract.org/2004/07/PririVik.NTE.WCF")]
    public enum OperationResults : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Succeeded = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceIsBusy = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ObjectNotFound = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceUncapable = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnspecifiedError = 4,
    }
}
