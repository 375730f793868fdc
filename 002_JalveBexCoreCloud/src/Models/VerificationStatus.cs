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
        // The names the agent's code reads.
        [EnumMember(Value = "NOT_VERIFIED")]
        Unknown = NOT_VERIFIED,
        [EnumMember(Value = "CORRUPTED")]
        Corrupted = CORRUPTED,
        [EnumMember(Value = "FIXED")]
        Fixed = FIXED,
    }
}
