using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// Every key is optional. Missing booleans default to false, which means incremental backup, no
/// overwrite and no deleted items.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class TaskOptionsDTO
{
    /// <summary>
    /// Gets or sets the folder path or the mailbox identity (email)
    /// </summary>
    [JsonProperty(PropertyName = "path")]
    public string? Path { get; set; }

    /// <summary>
    /// This is an optional string passed through as received.
    /// </summary>
    [JsonProperty(PropertyName = "container")]
    public string? Container { get; set; }

    /// <summary>
    /// Gets or sets the optional destination user id for a restore operation in the external source
    /// </summary>
    [JsonProperty(PropertyName = "destinationExternalSourceId")]
    public string? DestinationExternalSourceId { get; set; }

    /// <summary>
    /// Gets or sets the optional destination user email for a restore operation in the external source
    /// </summary>
    [JsonProperty(PropertyName = "destinationExternalEmail")]
    public string? DestinationExternalEmail { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to backup deleted mailboxes or drives
    /// </summary>
    [JsonProperty(PropertyName = "deleted")]
    public bool Deleted { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether file conflict behavior is to overwrite or generate a new name
    /// </summary>
    [JsonProperty(PropertyName = "overwrite")]
    public bool Overwrite { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to perform full backup, otherwise incremental backup is performed
    /// </summary>
    [JsonProperty(PropertyName = "forceFullBackup")]
    public bool ForceFullBackup { get; set; }

    /// <summary>
    /// Gets or sets the point in time for restore operation, if null, the latest version is selected
    /// </summary>
    [JsonProperty(PropertyName = "pointInTime")]
    public long? PointInTime { get; set; }

    /// <summary>
    /// Gets or sets the files or folders to include in restore operation
    /// </summary>
    [JsonProperty(PropertyName = "includeInRestore")]
    public List<string>? IncludeInRestore { get; set; }
}
