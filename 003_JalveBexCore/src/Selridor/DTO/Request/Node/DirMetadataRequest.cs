using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.Node;

/// <summary>
/// Folder metadata payload. Only attributed members are serialized, and Type and ModificationTime
/// are always written because they are non-nullable value types.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class DirMetadataRequest
{
    /// <summary>
    /// Name of the object.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Type of protected object - should be 'dir' for folders.
    /// </summary>
    [JsonProperty("type")]
    public ProtectedObjectType Type { get; set; }

    /// <summary>
    /// Object parent GUID.
    /// </summary>
    [JsonProperty("parentGuid")]
    public string? ParentGuid { get; set; }

    /// <summary>
    /// Object modification timestamp.
    /// </summary>
    [JsonProperty("modificationTime")]
    public long ModificationTime { get; set; }

    /// <summary>
    /// Object metadata.
    /// </summary>
    [JsonProperty("metadata")]
    public IMetadata? Metadata { get; set; }
}
