/*
 * JSON form of a site: guid and externalSourceId must be present when deserializing, while group
 * id and name may be missing and stay null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.SharePoint;

[JsonObject(MemberSerialization.OptIn)]
public class SiteDTO
{
    [JsonProperty(PropertyName = "guid", Required = Required.Always)]
    public string Guid { get; set; }

    [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
    public string ExternalSourceId { get; set; }

    [JsonProperty(PropertyName = "groupExternalSourceId")]
    public string GroupExternalSourceId { get; set; }

    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }
}
