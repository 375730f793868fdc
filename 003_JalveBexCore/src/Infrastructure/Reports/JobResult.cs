/*
 * Counts successes against a total and derives an overall job status.
 */
namespace JalveBex.Core.Infrastructure.Reports;

public sealed class JobResult
{
    public JobStatus Status
    {
        get
        {
            // This is checked first, so zero of zero counts as Completed, not Failed.
            if (Success == Total)
                return JobStatus.Completed;

            if (Success == 0)
                return JobStatus.Failed;

            return JobStatus.PartiallyCompleted;
        }
    }

    public int Success { get; set; }

    public int Total { get; set; }
}
