/*
 * Carries a required guid and a site metadata string, the latter serialized under the key
 * metadata.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request.SharePoint;

[JsonObject(MemberSerialization.OptOut)]
public class SiteSharePointRequest
{
    [JsonProperty(PropertyName = "guid")]
    public required string Guid { get; set; }

    [JsonProperty(PropertyName = "metadata")]
    public string? SiteMetadata { get; set; }
}
