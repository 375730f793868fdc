/*
 * Update body for a service feature, matching the create body minus the service reference;
 * RequestParameterKeys starts empty, so an untouched instance sends an empty array.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class ServiceFeatureUpdateRequest
    {
        public ServiceFeatureUpdateRequest()
        {
            RequestParameterKeys = new List<CustomParameterKeyRequest>();
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("requestParameterKeys")]
        public List<CustomParameterKeyRequest> RequestParameterKeys { get; set; }

        [JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }
    }
}
