using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum SiteType
    {
        [EnumMember(Value = "GROUP")]
        GROUP,
        [EnumMember(Value = "TEAMS")]
        TEAMS,
        [EnumMember(Value = "COMMUNICATION")]
        COMMUNICATION,
    }
}
