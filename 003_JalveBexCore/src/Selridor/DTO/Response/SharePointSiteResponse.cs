/*
 * Read-only view of a SharePoint site returned by the API: the private setters are filled through
 * the JsonProperty attributes during deserialization. displayName, guid and externalSourceId must
 * be present, or Json.NET throws.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SharePointSiteResponse
    {
        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; private set; }

        [JsonProperty(PropertyName = "groupGuid")]
        public string GroupGuid { get; private set; }

        /// <summary>
        /// When parentSiteId is absent the property stays null.
        /// </summary>
        [JsonProperty(PropertyName = "parentSiteId", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentSiteId { get; private set; }

        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string Guid { get; private set; }

        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string ExternalSourceId { get; private set; }

        [JsonProperty(PropertyName = "service")]
        public ServiceListRecord Service { get; private set; }

        /// <summary>
        /// Deleted stays false when the key is missing from the response.
        /// </summary>
        [JsonProperty(PropertyName = "deleted")]
        public bool Deleted { get; private set; }
    }
}
