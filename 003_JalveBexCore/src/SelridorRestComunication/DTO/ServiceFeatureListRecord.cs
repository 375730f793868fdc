/*
 * Describes a service feature from JSON with its guid, name, policy keys, request parameter keys,
 * owning service, and a flag for whether requests need parameters.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestComunication.DTO.Request;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class ServiceFeatureListRecord
    {
        /// <summary>
        /// Both lists start empty, so a response that omits them leaves empty lists rather than
        /// null. An explicit JSON null still replaces them.
        /// </summary>
        public ServiceFeatureListRecord()
        {
            PolicyKeys = new List<CustomParameterKeyDetails>();
            RequestParameterKeys = new List<CustomParameterKeyRequest>();
        }

        [Newtonsoft.Json.JsonProperty("guid")]
        public string Guid { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("policyKeys")]
        public List<CustomParameterKeyDetails> PolicyKeys { get; set; }

        [Newtonsoft.Json.JsonProperty("requestParameterKeys")]
        public List<CustomParameterKeyRequest> RequestParameterKeys { get; set; }

        [Newtonsoft.Json.JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }

        [Newtonsoft.Json.JsonProperty("service")]
        public NameAndGuidListRecord Service { get; set; }
    }
}
