using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;
using JalveBex.Core.Selridor.Enum;

namespace JalveBex.Core.Selridor.DTO.Request.Node;

/// <summary>
/// File metadata payload. Size is the length in bytes. Type and Size are value types, so when left
/// unset they are sent as their default values.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class FileMetadataRequest
{
    /// <summary>
    /// Transfer's GUID.
    /// </summary>
    [JsonProperty("transferGuid")]
    public string? TransferGuid { get; set; }

    /// <summary>
    /// Name of the object.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Type of protected object.
    /// </summary>
    [JsonProperty("type")]
    public ObjectType Type { get; set; }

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
    /// File's size in bytes.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }

    /// <summary>
    /// Object metadata.
    /// </summary>
    [JsonProperty("metadata")]
    public IMetadata? Metadata { get; set; }
}
