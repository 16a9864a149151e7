namespace PririVik.Core.Control.Service_References.NteServiceReference {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TraceTypes", Namespace="http://schemas.datacontract.org/2004/07/PririVik.NTE.WCF")]
    public enum TraceTypes : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Mst = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Scan_X = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Scan_Y = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Scan_Z = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TemperatureOverTime = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 5,
    }
}
