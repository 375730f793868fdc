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
        // The names the agent's code reads.
        [EnumMember(Value = "CLIENT_ID")]
        OAuthClientID = CLIENT_ID,
        [EnumMember(Value = "CLIENT_SECRET")]
        OAuthSecret = CLIENT_SECRET,
        [EnumMember(Value = "TENANT_ID")]
        OAuthDomain = TENANT_ID,
        [EnumMember(Value = "IMPORT_USERS")]
        USER = IMPORT_USERS,
        [EnumMember(Value = "IMPORT_GROUPS")]
        GROUP = IMPORT_GROUPS,
        [EnumMember(Value = "IMPORT_SITES")]
        SITE = IMPORT_SITES,
        [EnumMember(Value = "IMPORT_TEAMS")]
        TEAM = IMPORT_TEAMS,
    }
}
