using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum TaskType
    {
        [EnumMember(Value = "USER")]
        USER,
        [EnumMember(Value = "IMPORT")]
        IMPORT,
        [EnumMember(Value = "SITE")]
        SITE,
        [EnumMember(Value = "TEAMS")]
        TEAMS,
        [EnumMember(Value = "GROUP")]
        GROUP,
        [EnumMember(Value = "RETENTION")]
        RETENTION,
        [EnumMember(Value = "DELETE")]
        DELETE,
        [EnumMember(Value = "DOWNLOAD")]
        DOWNLOAD,
        [EnumMember(Value = "DATA_VERIFICATION")]
        DATA_VERIFICATION,
        [EnumMember(Value = "BACKUP")]
        BACKUP,
        [EnumMember(Value = "RESTORE")]
        RESTORE,
        [EnumMember(Value = "PREVIEW")]
        PREVIEW,
        [EnumMember(Value = "BACKUP_CLEANUP")]
        BACKUP_CLEANUP,
    }
}
