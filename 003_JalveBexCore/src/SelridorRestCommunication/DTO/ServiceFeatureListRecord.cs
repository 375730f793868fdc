/*
 * Describes one service feature: its guid, name and owning service, its policy keys and request
 * parameter keys, and a flag for whether requests need parameters.
 */
using System;
using System.Collections.Generic;
using JalveBex.Core.DTO;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class ServiceFeatureListRecord
    {
        /// <summary>
        /// Both lists start empty, so a payload that omits them leaves empty lists instead of null.
        /// </summary>
        public ServiceFeatureListRecord()
        {
            PolicyKeys = new List<CustomParameterKeyDetails>();
            RequestParameterKeys = new List<Request.CustomParameterKeyRequest>();
        }
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("policyKeys")]
        public List<CustomParameterKeyDetails> PolicyKeys { get; set; }
        [JsonProperty("requestParameterKeys")]
        public List<Request.CustomParameterKeyRequest> RequestParameterKeys { get; set; }
        [JsonProperty("requiresRequestParameters")]
        public bool RequiresRequestParameters { get; set; }
        [JsonProperty("service")]
        public NameAndGuidListRecord Service { get; set; }
    }
}
