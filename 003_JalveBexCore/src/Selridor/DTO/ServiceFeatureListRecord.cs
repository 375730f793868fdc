/*
 * Describes one feature of a service: its guid and name, the policy keys and request-parameter
 * keys it uses, whether request parameters are required, and the service it belongs to.
 */
using System.Collections.Generic;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using Newtonsoft.Json;
using CustomParameterKeyDetails = JalveBex.Core.SelridorRestCommunication.DTO.CustomParameterKeyDetails;

namespace JalveBex.Core.Selridor.DTO
{
    public class ServiceFeatureListRecord
    {
        /// <summary>
        /// Both key lists start empty, so a reply that leaves out policyKeys or
        /// requestParameterKeys still yields non-null lists for callers to loop over.
        /// </summary>
        public ServiceFeatureListRecord()
        {
            PolicyKeys = [];
            RequestParameterKeys = [];
        }

        [JsonProperty("guid")]
        public required string Guid { get; set; }

        [JsonProperty("name")]
        public required string Name { get; set; }

        [JsonProperty("policyKeys")]
        public List<CustomParameterKeyDetails> PolicyKeys { get; set; }
        [JsonProperty("requestParameterKeys")]
        public List<CustomParameterKeyRequest> RequestParameterKeys { get; set; }

        [JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }

        [JsonProperty("service")]
        public NameAndGuidListRecord Service { get; set; }
    }
}
