/*
 * Maps the server's agent JSON onto properties through Newtonsoft.Json, using the names given in
 * the JsonProperty attributes.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO
{
    /// <summary>
    ///     The agent as the server holds it, returned at login and when the agent is updated.
    /// </summary>
    public class AgentDetails
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("guid")]
        public string? Guid { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes the OS as the enum member's name rather than its
        /// number.
        /// </summary>
        [JsonProperty("os")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceOS Os { get; set; }

        [JsonProperty("path")]
        public string? Path { get; set; }

        [JsonProperty("version")]
        public string? Version { get; set; }

        [JsonProperty("services")]
        public List<NameAndGuidListRecord>? Services { get; set; }

        [JsonProperty("agentConfig")]
        public RemoteAgentConfig? AgentConfig { get; set; }
    }
}
