/*
 * JSON body with a guid and a metadata string; OptOut serializes every public member.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.Groups;
[JsonObject(MemberSerialization.OptOut)]
public class GroupRequest
{
    [JsonProperty(PropertyName = "guid")]
    public string? Guid { get; set; }

    [JsonProperty(PropertyName = "metadata")]
    public string? Metadata { get; set; }
}
