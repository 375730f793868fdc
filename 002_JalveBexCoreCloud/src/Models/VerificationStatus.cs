using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum VerificationStatus
    {
        [EnumMember(Value = "NOT_VERIFIED")]
        NOT_VERIFIED,
        [EnumMember(Value = "OK")]
        OK,
        [EnumMember(Value = "CORRUPTED")]
        CORRUPTED,
        [EnumMember(Value = "FIXED")]
        FIXED,
    }
}
