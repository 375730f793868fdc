/*
 * Site request body pairing a guid with metadata already held as a string, sent under the
 * "metadata" key.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request.SharePoint
{
    [JsonObject(MemberSerialization.OptOut)]
    public class SiteSharePointRequest
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("metadata")]
        public string SiteMetadata { get; set; }
    }
}
