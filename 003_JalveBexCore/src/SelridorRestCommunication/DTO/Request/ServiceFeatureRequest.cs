/*
 * Body describing a service feature and the service it belongs to. The constructor starts the
 * parameter key list empty, so it serializes as an empty array rather than null when no keys are
 * added.
 */
using JalveBex.Core.DTO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class ServiceFeatureRequest
    {
        public ServiceFeatureRequest()
        {
            RequestParameterKeys = new List<CustomParameterKeyRequest>();
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("requestParameterKeys")]
        public List<CustomParameterKeyRequest> RequestParameterKeys { get; set; }

        [JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }

        [JsonProperty("service")]
        public NameAndGuidListRecord Service { get; set; }
    }
}
