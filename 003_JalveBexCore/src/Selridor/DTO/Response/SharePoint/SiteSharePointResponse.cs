/*
 * Response that pairs a site guid with the site's metadata string, which is read from the JSON key
 * metadata.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response.SharePoint
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SiteSharePointResponse
    {
        [JsonProperty("guid")]
        public string? Guid { get; set; }
        
        [JsonProperty("metadata")]
        public string? SiteMetadata { get; set; }
    }
}
