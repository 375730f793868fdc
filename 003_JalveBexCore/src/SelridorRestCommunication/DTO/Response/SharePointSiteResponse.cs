/*
 * Read-only SharePoint site record holding display name, guid, external id, optional group guid,
 * parent site id, service and deleted flag, filled through private setters.
 */
using Newtonsoft.Json;
using System;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SharePointSiteResponse
    {
        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; private set; }

		/// <summary>
		/// Optional: stays null when absent.
		/// </summary>
		[JsonProperty(PropertyName = "groupGuid")]
        public string GroupGuid { get; private set; }

		/// <summary>
		/// NullValueHandling.Ignore skips a JSON null here, leaving the default null, and omits the
		/// key when writing.
		/// </summary>
		[JsonProperty(PropertyName = "parentSiteId", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentSiteId { get; private set; }

        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string Guid { get; private set; }

        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string ExternalSourceId { get; private set; }

		[JsonProperty(PropertyName = "service")]
		public ServiceListRecord Service { get; private set; }

        [JsonProperty(PropertyName = "deleted")]
        public bool Deleted { get; private set; }
    }
}
