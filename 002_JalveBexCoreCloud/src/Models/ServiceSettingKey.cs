using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum ServiceSettingKey
    {
        [EnumMember(Value = "TENANT_ID")]
        TENANT_ID,
        [EnumMember(Value = "CLIENT_ID")]
        CLIENT_ID,
        [EnumMember(Value = "PRIVATE_CERTIFICATE")]
        PRIVATE_CERTIFICATE,
        [EnumMember(Value = "CLIENT_SECRET")]
        CLIENT_SECRET,
        [EnumMember(Value = "CERTIFICATE_PASSWORD")]
        CERTIFICATE_PASSWORD,
        [EnumMember(Value = "IMPORT_USERS")]
        IMPORT_USERS,
        [EnumMember(Value = "IMPORT_GROUPS")]
        IMPORT_GROUPS,
        [EnumMember(Value = "IMPORT_SITES")]
        IMPORT_SITES,
        [EnumMember(Value = "IMPORT_TEAMS")]
        IMPORT_TEAMS,
    }
}
