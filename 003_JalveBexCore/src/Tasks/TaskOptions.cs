namespace JalveBex.Core.Tasks;

/// <summary>
/// Restore and backup options taken from the task description.
/// </summary>
public class TaskOptions
{
    public string? Path { get; set; }
    public string? Container { get; set; }
    public string? DestinationExternalSourceId { get; set; } // id (used for users)
    public string? DestinationExternalEmail { get; set; } // email (used for users)
    public bool Deleted { get; set; }
    public bool Overwrite { get; set; }
    public bool ForceFullBackup { get; set; }
    public long? PointInTime { get; set; }
    /// <summary>
    /// Items asked for per page of a backup's listing; the feature keeps it within what the source allows.
    /// </summary>
    public int BackupPageSize { get; set; }
    /// <summary>
    /// Never null after construction; an absent list becomes empty.
    /// </summary>
    public List<string> IncludeInRestore { get; set; } = new List<string>();

    /// <summary>
    /// Copies the include list too, so editing the copy leaves the source untouched.
    /// </summary>
    public TaskOptions NewInstance() => new TaskOptions()
    {
        Path = this.Path,
        Container = this.Container,
        DestinationExternalSourceId = this.DestinationExternalSourceId,
        DestinationExternalEmail = this.DestinationExternalEmail,
        Deleted = this.Deleted,
        Overwrite = this.Overwrite,
        ForceFullBackup = this.ForceFullBackup,
        PointInTime = this.PointInTime,
        IncludeInRestore = this.IncludeInRestore.ToList()
    };
}
