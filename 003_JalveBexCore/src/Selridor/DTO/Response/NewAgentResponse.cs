/*
 * Reads the reply that describes a new agent; without a JsonObject attribute, every public
 * property takes part in serialization.
 */
using System.Collections.Generic;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Response
{
    public class NewAgentResponse
    {
        [JsonProperty("name")]
        public required string Name { get; set ; }
        [JsonProperty("os")]
        public DeviceOS Os { get; set; }
        [JsonProperty("macAddress")]
        public string MacAddress { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
        [JsonProperty("guid")]
        public required string Guid { get; set; }

        /// <summary>
        /// Starts as an empty list, so a reply without cloudTypes still leaves a non-null list.
        /// </summary>
        [JsonProperty("cloudTypes")]
        public List<string> CloudTypes { get; set; } = [];
    }
}
