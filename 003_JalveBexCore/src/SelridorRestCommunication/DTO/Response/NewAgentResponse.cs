/*
 * Details of a newly created agent, including its guid, password, path, OS and the names of
 * supported cloud types.
 */
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Response
{
    public class NewAgentResponse
    {
        public NewAgentResponse()
        {
            // The empty list stays in place when the JSON has no "cloudTypes" key.
            CloudTypes = new List<string>();
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Unlike AgentRequest.Os this has no StringEnumConverter, so the enum format depends on
        /// serializer settings.
        /// </summary>
        [JsonProperty("os")]
        public DeviceOS Os { get; set; }

        [JsonProperty("cloudTypes")]
        public List<string> CloudTypes { get; set; }

        [JsonProperty("macAddress")]
        public string MacAddress { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }
    }
}
