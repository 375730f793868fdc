/*
 * Deserialized from Tallatix site JSON with the same names as the site request; Newtonsoft.Json
 * fills the private setters and throws when "displayName", "groupId" or "guid" is missing or null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestComunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class TallatixSiteResponse
    {
        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; private set; }

        [JsonProperty(PropertyName = "groupId", Required = Required.Always)]
        public string GroupId { get; private set; }

        /// <summary>
        /// Optional: an absent or null parentSiteId leaves this property null.
        /// </summary>
        [JsonProperty(PropertyName = "parentSiteId", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentSiteId { get; private set; }

        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string SiteId { get; private set; }
    }
}
