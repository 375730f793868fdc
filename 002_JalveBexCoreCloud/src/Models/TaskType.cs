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
        // The names the agent's code reads.
        [EnumMember(Value = "USER")]
        UserTask = USER,
        [EnumMember(Value = "IMPORT")]
        ImportTask = IMPORT,
        [EnumMember(Value = "SITE")]
        SharePointTask = SITE,
        [EnumMember(Value = "GROUP")]
        GroupTask = GROUP,
        [EnumMember(Value = "TEAMS")]
        TeamsTask = TEAMS,
        [EnumMember(Value = "DATA_VERIFICATION")]
        VerificationTask = DATA_VERIFICATION,
        [EnumMember(Value = "TEAMS")]
        TeamsChannelMessageBackupTask = TEAMS,
    }
}
