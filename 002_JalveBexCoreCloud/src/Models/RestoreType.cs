using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum RestoreType
    {
        [EnumMember(Value = "ALL_SERIES")]
        ALL_SERIES,
        [EnumMember(Value = "SINGLE_EVENT")]
        SINGLE_EVENT,
    }
}
