using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Request
{
    /// <summary>
    ///     Request for registering an agent with a given service.
    /// </summary>
    public class AgentRequest
    {
        /// <summary>
        ///     The agent's mac address. Used for authenticating agent activity. Happen to also be a
        ///     natural secondary unique index in the database.
        /// </summary>
        [JsonProperty("macAddress")]
        public string? MacAddress { get; set; }

        /// <summary>
        ///     The agent's SOFTWARE name as displayed from any of the Agent interfaces.
        ///     This generally is the software name and not the unique name provided to the service.
        /// </summary>
        [JsonProperty("name")]
        public required string Name { get; set; }

        /// <summary>
        /// Sent as the enum member name, not its number, so renaming a DeviceOS member changes what
        /// the platform receives.
        /// </summary>
        [JsonProperty("os")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceOS Os { get; set; }

        /// <summary>
        ///     The path to the agent's documents folder. This allows the file system capabilities to
        ///     jump directly to the agent's documents folder instead of listing volumes, etc.
        /// </summary>
        [JsonProperty("path")]
        public required string Path { get; set; }

        /// <summary>The agent's version.</summary>
        [JsonProperty("version")]
        public required string Version { get; set; }

        /// <summary>Added for new agent activation code process.</summary>
        [JsonProperty("activationCode")]
        public string? ActivationCode { get; set; }

        /// <summary>The agent's services type/version. Ex: XBP/7.3.1</summary>
        [JsonProperty("services")]
        public List<NameAndGuidListRecord> Services { get; set; } = [];
    }
}
