/*
 * JSON shape of a Teams group: its guid and its external source id.
 */
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.DTO.Teams
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Group
    {
        [JsonProperty(PropertyName = "guid")]
        public string? Guid { get; set; }

        [JsonProperty(PropertyName = "externalSourceId")]
        public string? ExternalSourceId { get; set; }
    }
}
