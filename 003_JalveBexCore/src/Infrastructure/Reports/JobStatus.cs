/*
 * Job outcome: failed, partially completed or completed, valued 0, 1 and 2.
 */
namespace JalveBex.Core.Infrastructure.Reports
{
    public enum JobStatus
    {
        Failed,
        PartiallyCompleted,
        Completed
    }
}
