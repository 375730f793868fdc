using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum VPProtectedEntityType
    {
        [EnumMember(Value = "CLOUD_USER")]
        CLOUD_USER,
        [EnumMember(Value = "CLOUD_SITE")]
        CLOUD_SITE,
        [EnumMember(Value = "CLOUD_GROUP")]
        CLOUD_GROUP,
        [EnumMember(Value = "CLOUD_TEAMS")]
        CLOUD_TEAMS,
    }
}
