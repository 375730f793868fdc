/*
 * Request body describing an agent to the server: its MAC address, name, OS, path, version,
 * activation code and a list of services, each given as a NameAndGuidListRecord.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.DTO;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class AgentRequest
    {
        [JsonProperty("macAddress")]
        public string MacAddress { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// StringEnumConverter writes the DeviceOS member name as a JSON string rather than its
        /// number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("os")]
        public DeviceOS Os { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("activationCode")]
        public string ActivationCode { get; set; }

        [JsonProperty("services")]
        public List<NameAndGuidListRecord> Services { get; set; }
    }
}
