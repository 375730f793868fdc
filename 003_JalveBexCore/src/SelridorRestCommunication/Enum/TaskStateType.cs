/*
 * Six task lifecycle states, QUEUED through THROTTLED, valued 0 to 5.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum TaskStateType
    {
        QUEUED,
        RUNNING,
        COMPLETED,
        FAILED,
        CANCELLED,
        THROTTLED
    }
}
