/*
 * JSON shape of a SharePoint site: its guid, its name, its external source id and the external
 * source id of its group.
 */
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.DTO.SharePoint
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Site
    {
        [JsonProperty(PropertyName = "guid")]
        public string? Guid { get; set; }

        [JsonProperty(PropertyName = "externalSourceId")]
        public string? ExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "groupExternalSourceId")]
        public string? GroupExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }
    }
}
