/*
 * Holds an agent record read from or written to JSON by Newtonsoft.Json. Each property is bound to
 * the key named in its JsonProperty attribute. The OS, state and type enums go through
 * StringEnumConverter, so they travel as member names rather than numbers.
 */
using System;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class AgentDetails
    {
        public AgentDetails()
        {
            // Services starts as an empty list, so code can add to it or enumerate it without a
            // null check until deserialization or a caller replaces it.
            Services = new System.Collections.Generic.List<ServiceListRecord>();
        }

        [JsonProperty("active")]
        public Boolean Active { get; set; }

        [JsonProperty("guid")]
        public String Guid { get; set; }

        [JsonProperty("ip")]
        public String Ip { get; set; }

        [JsonProperty("macAddress")]
        public String MacAddress { get; set; }

        [JsonProperty("name")]
        public String Name { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("os")]
        public DeviceOS Os { get; set; }

        [JsonProperty("path")]
        public String Path { get; set; }

        [JsonProperty("services")]
        public System.Collections.Generic.List<ServiceListRecord> Services { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("state")]
        public AgentState State { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public AgentType Type { get; set; }

        [JsonProperty("version")]
        public String Version { get; set; }
    }
}
