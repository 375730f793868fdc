namespace JalveBex.Core.Tasks;

/// <summary>
/// A task whose feature hands back where it last read the source's changes (its delta state, as
/// "{local synchronization key}#{delta link}") for the caller to keep with the task's optional
/// properties.
/// </summary>
public interface ISourceSynchronizationCloudTask : ICloudTask
{
    public string SourceDeltaState { get; set; }
}
