namespace JalveBex.Core.Services.StagingMonitor;

/// <summary>
/// Space and the free-space minimum of one mount point as seen by the staging monitor.
/// </summary>
public class VolumeStatus
{
    /// <summary>
    /// The path of the volume (mount point)
    /// </summary>
    public required string VolumePath { get; init; }

    /// <summary>
    /// The total size of the volume in bytes.
    /// </summary>
    public required long TotalSpace { get; set; }

    /// <summary>
    /// The free space available on the volume in bytes.
    /// </summary>
    public required long FreeSpace { get; set; }

    /// <summary>
    /// The minimum amount of space (in percentage) that should be kept free on the volume for
    /// the specific staging.
    /// </summary>
    public int MinFreeSpacePerc { get; set; } = 0;

    /// <summary>
    /// The last time when this volume was needed
    /// </summary>
    public DateTime LastTimeNeeded { get; set; } = DateTime.UtcNow;
}
