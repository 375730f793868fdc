/*
 * Guid and metadata string mapped from JSON; OptIn includes only attributed members.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.Teams;

[JsonObject(MemberSerialization.OptIn)]
public class TeamsResponse
{
    [JsonProperty(PropertyName = "guid")]
    public string? Guid { get; set; }
    
    [JsonProperty(PropertyName = "metadata")]
    public string? Metadata { get; set; }
}
