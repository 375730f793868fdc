/*
 * JSON shape of a SharePoint group, holding only its guid.
 */
using Newtonsoft.Json;

#nullable enable

namespace JalveBex.Core.DTO.SharePoint
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Group
    {
        [JsonProperty(PropertyName = "guid")]
        public string? Guid { get; set; }
    }
}
