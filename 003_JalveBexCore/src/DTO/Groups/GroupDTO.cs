using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Groups;

/// <summary>
/// The guid is required, while externalSourceId may be absent.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class GroupDTO
{
    /// <summary>
    /// Gets or sets the group guid
    /// </summary>
    [JsonProperty(PropertyName = "guid", Required = Required.Always)]
    public string Guid { get; set; } = default!;
    
    /// <summary>
    /// Gets or sets the group external source id
    /// </summary>
    [JsonProperty(PropertyName = "externalSourceId")]
    public string? ExternalSourceId { get; set; }
}
