using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum StorePathVariant
    {
        [EnumMember(Value = "PO_POV")]
        PO_POV,
        [EnumMember(Value = "PO")]
        PO,
        [EnumMember(Value = "POD_LONG")]
        POD_LONG,
        [EnumMember(Value = "POD")]
        POD,
    }
}
