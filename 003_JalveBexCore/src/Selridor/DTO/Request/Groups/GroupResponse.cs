/*
 * Same guid and metadata shape; OptIn maps only the members that carry JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.Groups;

[JsonObject(MemberSerialization.OptIn)]
public class GroupResponse
{
    [JsonProperty(PropertyName = "guid")]
    public string? Guid { get; set; }
    
    [JsonProperty(PropertyName = "metadata")]
    public string? Metadata { get; set; }
}
