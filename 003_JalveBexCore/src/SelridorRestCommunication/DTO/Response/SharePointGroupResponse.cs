/*
 * Read-only SharePoint group record; Newtonsoft fills the private setters because each property is
 * marked with JsonProperty.
 */
using System;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SharePointGroupResponse
    {
        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string Guid { get; private set; }

        /// <summary>
        /// GroupId is read from the "externalSourceId" key.
        /// </summary>
        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string GroupId { get; private set; }

		[JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; private set; }

		[JsonProperty(PropertyName = "service")]
		public ServiceListRecord Service { get; private set; }

        /// <summary>
        /// Stays false when the key is absent.
        /// </summary>
        [JsonProperty(PropertyName = "deleted")]
        public bool Deleted { get; private set; }
    }
}
