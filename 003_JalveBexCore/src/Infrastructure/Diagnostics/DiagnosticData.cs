/*
 * Immutable snapshot of one task's progress: ids, cancellation source, state and three counters.
 * Changes never mutate an instance; MergeWith and ResetDeltaCounter each build a new one, which
 * TaskProgressSender swaps in under its lock. The delta counter tracks what has accumulated since
 * it was last reset, while the ordinary and total counters keep running sums.
 */
using JalveBex.Core.Cloud.Models;

namespace JalveBex.Core.Infrastructure.Diagnostics;

public sealed class DiagnosticData
{
    public DiagnosticData(
        string taskId,
        string featureId,
        CancellationTokenSource cancellationTokenSource,
        Counter? counter = null,
        TotalCounter? total = null,
        TaskStateType stateType = TaskStateType.Waiting)
    {
        this.TaskId = taskId;
        this.FeatureId = featureId;

        // Missing counters default to all-zero instances; the delta counter always starts at zero
        // here and is set otherwise only by the object initializers below.
        this.Counter = counter ?? new Counter();
        this.DeltaCounter = new DeltaCounter();
        this.TotalCounter = total ?? new TotalCounter();

        this.StateType = stateType;
        this.CancellationTokenSource = cancellationTokenSource;
    }

    public string TaskId { get; }

    public string FeatureId { get; }

    public TotalCounter TotalCounter { get; }

    public Counter Counter { get; }

    public DeltaCounter DeltaCounter { get; private set; }

    public TaskStateType StateType { get; }

    public CancellationTokenSource CancellationTokenSource { get; }

    /// <summary>
    /// Takes ids, token source and state from other and adds every counter field of both. Values
    /// are added, not substituted, so merging the same data twice counts it twice. The delta grows
    /// by other's successful objects and total size: a delta of 5 objects and 100 bytes merged with
    /// 3 successful objects and a total size of 50 gives 8 and 150.
    /// </summary>
    internal DiagnosticData MergeWith(DiagnosticData other) =>
        new(
            other.TaskId,
            other.FeatureId,
            other.CancellationTokenSource,
            counter: new Counter(
                successfulObjects: this.Counter.SuccessfulObjects + other.Counter.SuccessfulObjects,
                successfulDirectories: this.Counter.SuccessfulDirectories + other.Counter.SuccessfulDirectories,
                skippedObjects: this.Counter.SkippedObjects + other.Counter.SkippedObjects,
                skippedSize: this.Counter.SkippedSize + other.Counter.SkippedSize,
                skippedDirectories: this.Counter.SkippedDirectories + other.Counter.SkippedDirectories
            ),
            total: new TotalCounter(
                size: this.TotalCounter.Size + other.TotalCounter.Size,
                objectCount: this.TotalCounter.ObjectCount + other.TotalCounter.ObjectCount,
                directoryCount: this.TotalCounter.DirectoryCount + other.TotalCounter.DirectoryCount
            ),
            stateType: other.StateType
        ){ DeltaCounter = new DeltaCounter(
            successfulObjects: this.DeltaCounter.SuccessfulObjects + other.Counter.SuccessfulObjects,
            size: this.DeltaCounter.Size + other.TotalCounter.Size
        )};

    /// <remarks> reset all but current state and totals</remarks>
    internal DiagnosticData ResetDeltaCounter() =>
        new(
            this.TaskId,
            this.FeatureId,
            this.CancellationTokenSource,
            counter: new Counter(
                successfulObjects: this.Counter.SuccessfulObjects,
                successfulDirectories: this.Counter.SuccessfulDirectories,
                skippedObjects: this.Counter.SkippedObjects,
                skippedSize: this.Counter.SkippedSize,
                skippedDirectories: this.Counter.SkippedDirectories),
            total: new TotalCounter(
                size: this.TotalCounter.Size,
                objectCount: this.TotalCounter.ObjectCount,
                directoryCount: this.TotalCounter.DirectoryCount
            ),
            stateType: this.StateType)
        { DeltaCounter = new DeltaCounter() };
}
