/*
 * Carries a site's id, display name, owning group and optional parent to Tallatix as JSON; OptOut
 * means every public property is written, with SiteId named "guid".
 */
using JalveBex.Core.Infrastructure.Extensions;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestComunication.DTO.Request
{
    /// <summary>
    /// Request to create or update site in Tallatix.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class TallatixSiteRequest
    {
        public TallatixSiteRequest(string groupId, string parentSiteId, string siteId, string displayName)
        {
            // Each required argument reaches the extension only when null, so empty or whitespace
            // strings are kept as given.
            GroupId = groupId ?? groupId.ThrowIfNullOrWhiteSpace(nameof(groupId));
            // Not validated: a null parent is allowed and is left out of the JSON by
            // NullValueHandling.Ignore.
            ParentSiteId = parentSiteId;

            SiteId = siteId ?? siteId.ThrowIfNullOrWhiteSpace(nameof(siteId));
            DisplayName = displayName ?? displayName.ThrowIfNullOrWhiteSpace(nameof(displayName));
        }

        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; }

        [JsonProperty(PropertyName = "groupId", Required = Required.Always)]
        public string GroupId { get; }

        [JsonProperty(PropertyName = "parentSiteId", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentSiteId { get; }

        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string SiteId { get; }
    }
}
