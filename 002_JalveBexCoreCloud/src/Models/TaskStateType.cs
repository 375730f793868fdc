using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum TaskStateType
    {
        [EnumMember(Value = "COMPLETED")]
        COMPLETED,
        [EnumMember(Value = "FAILED")]
        FAILED,
        [EnumMember(Value = "CANCELLED")]
        CANCELLED,
        [EnumMember(Value = "TRANSFER_COMPLETED")]
        TRANSFER_COMPLETED,
        [EnumMember(Value = "RUNNING")]
        RUNNING,
        [EnumMember(Value = "QUEUED")]
        QUEUED,
        [EnumMember(Value = "THROTTLED")]
        THROTTLED,
        // The names the agent's code reads; the agent-only Sent marks a state already reported.
        [EnumMember(Value = "QUEUED")]
        Waiting = QUEUED,
        [EnumMember(Value = "COMPLETED")]
        Success = COMPLETED,
        [EnumMember(Value = "FAILED")]
        Error = FAILED,
        [EnumMember(Value = "FAILED")]
        Failure = FAILED,
        [EnumMember(Value = "FAILED")]
        error = FAILED,
        [EnumMember(Value = "RUNNING")]
        Continue = RUNNING,
        [EnumMember(Value = "FAILED")]
        Failed = FAILED,
        [EnumMember(Value = "COMPLETED")]
        Completed = COMPLETED,
        [EnumMember(Value = "FAILED")]
        CompletedWithFailures = FAILED,
        Sent = 100,
    }
}
