/*
 * Site request body whose values are fixed by the constructor, apart from WebUrl, which keeps a
 * setter. Opt-out serialization writes every public property under its JsonProperty name.
 */
using JalveBex.Core.Infrastructure.Extensions;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class SharePointSiteRequest
    {
        public SharePointSiteRequest(string groupExternalSourceId, string parentSiteId, string siteId, string displayName, string serviceConfig, string webUrl)
        {
            // The group and parent ids are stored without checks and are left out of the JSON when
            // null.
            GroupExternalSourceId = groupExternalSourceId;
            ParentSiteId = parentSiteId;
            // Non-null values are kept as given, even when empty; only null goes through
            // ThrowIfNullOrWhiteSpace, and its result is stored.
            SiteId = siteId ?? siteId.ThrowIfNullOrWhiteSpace(nameof(siteId));
            DisplayName = displayName ?? displayName.ThrowIfNullOrWhiteSpace(nameof(displayName));
            ServiceConfigGuid = serviceConfig ?? serviceConfig.ThrowIfNullOrWhiteSpace(nameof(serviceConfig));
            WebUrl = webUrl ?? webUrl.ThrowIfNullOrWhiteSpace(nameof(webUrl));
        }

        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; }

        [JsonProperty(PropertyName = "groupExternalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string GroupExternalSourceId { get; }

        [JsonProperty(PropertyName = "parentExternalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentSiteId { get; }

        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string SiteId { get; }

        [JsonProperty(PropertyName = "webUrl")]
        public string WebUrl { get; set; }

        /// <summary>
        /// Holds the constructor's serviceConfig argument, sent under the "serviceConfig" key.
        /// </summary>
        [JsonProperty(PropertyName = "serviceConfig", Required = Required.Always)]
        public string ServiceConfigGuid { get; }
    }
}
