/*
 * Logging settings. Under opt-in, only attributed properties map to JSON, so Source and FileCount
 * are never read from or written to it.
 */
using static JalveBex.Core.DTO.Configuration;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public sealed class LogConfigSection
{
    /// <summary>
    /// Path and PathCompressedLogs have no default and remain null unless their keys are given.
    /// </summary>
    [JsonProperty(PropertyName = "path")] public string Path { get; set; }

    [JsonProperty(PropertyName = "compressedLogs")]
    public string PathCompressedLogs { get; set; }

    [JsonProperty(PropertyName = "level")] public string Level { get; set; } = "info";

    public ConfigurationSource Source { get; set; }

    [JsonProperty(PropertyName = "auditLog")]
    public bool AuditLog { get; set; }

    [JsonProperty(PropertyName = "console")]
    public bool Console { get; set; } = true;

    /// <summary>
    /// The default is 100 × 1024 × 1024 = 104,857,600. The product fits in int before it widens to
    /// long.
    /// </summary>
    [JsonProperty(PropertyName = "logFileSize")]
    public long LogFileSize { get; set; } = 100 * 1024 * 1024;

    [JsonProperty(PropertyName = "storageTimeNonArchivedLogs")]
    public int StorageTimeNonArchivedLogs { get; set; } = 1;
    /// <summary>
    /// With no JsonProperty, JSON never changes this default of 100.
    /// </summary>
    public int FileCount { get; set; } = 100;
}
