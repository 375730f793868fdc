/*
 * Three enums numbered by position from 0; TaskType marks each value in a comment, so inserting a
 * member means updating those markers to match.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum TaskStage
    {
        ONEDRIVE_COLLECTING,
        ONEDRIVE_PROCESSING
    }

    public enum TaskStateType
    {
        QUEUED,
        RUNNING,
        COMPLETED,
        FAILED,
        CANCELLED,
        THROTTLED,
        TRANSFER_COMPLETED
    }

    public enum TaskType
    {
        /*0*/ USER,
        /*1*/ SYNCHRONIZATION,
        /*2*/ REFRESH,
        /*3*/ IMPORT,
        /*4*/ SITE,
        /*5*/ VERIFICATION
    }
}
