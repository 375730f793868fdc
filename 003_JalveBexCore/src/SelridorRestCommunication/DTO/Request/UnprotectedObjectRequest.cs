/*
 * Body for an unprotected object: externalSourceId is required, while type and metadata are left
 * out of the JSON when null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class UnprotectedObjectRequest
    {       
        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string ExternalSourceId { get; set; }

        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        /// <summary>
        /// Metadata is a plain string, not a nested object.
        /// </summary>
        [JsonProperty(PropertyName = "metadata", NullValueHandling = NullValueHandling.Ignore)]
        public string Metadata { get; set; }
    }
}
