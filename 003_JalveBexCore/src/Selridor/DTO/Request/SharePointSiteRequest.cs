/*
 * Describes a SharePoint site for the Selridor API from constructor arguments. displayName,
 * externalSourceId and serviceConfig are required, so serialization throws if any of them is null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    /// OptOut serializes every public property unless it is marked ignored; each property here also
    /// sets its own JSON name.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public sealed class SharePointSiteRequest
    {
        public SharePointSiteRequest(string? groupExternalSourceId, string? parentSiteId, string siteId,
            string? displayName, string? serviceConfig, string? webUrl, bool teamSite)
        {
            GroupExternalSourceId = groupExternalSourceId;
            ParentSiteId = parentSiteId;
            SiteId = siteId;
            DisplayName = displayName;
            ServiceConfigGuid = serviceConfig;
            WebUrl = webUrl;
            TeamSite = teamSite;
        }

        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string? DisplayName { get; init; }

        /// <summary>
        /// The group id is omitted from the JSON when it is null, not written as null.
        /// </summary>
        [JsonProperty(PropertyName = "groupExternalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string? GroupExternalSourceId { get; }

        /// <summary>
        /// The parent site id is sent as parentExternalSourceId and is left out entirely when the
        /// site has no parent.
        /// </summary>
        [JsonProperty(PropertyName = "parentExternalSourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string? ParentSiteId { get; }

        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string SiteId { get; init; }
        
        [JsonProperty(PropertyName = "webUrl")]
        public string? WebUrl { get; set; }

        [JsonProperty(PropertyName = "serviceConfig", Required = Required.Always)]
        public string? ServiceConfigGuid { get; init; }

        /// <summary>
        /// The team-site flag is written under the key teamsGroup.
        /// </summary>
        [JsonProperty(PropertyName = "teamsGroup")]
        public bool TeamSite { get; }
    }
}
