/*
 * Holds the agent section of the configuration. Opt-in serialization means only properties marked
 * JsonProperty are read or written. A key missing from the JSON leaves the property at its
 * initializer or type default.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO
{
    /// <summary>
    /// DTO for Agent Option
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Agent
    {
        [JsonProperty(PropertyName = "concurrencySize")]
        public byte ConcurrencySize { get; set; }

        [JsonProperty(PropertyName = "jobs")]
        public TaskJob Jobs { get; set; }

        [JsonProperty(PropertyName = "logs")]
        public TaskLog Logs { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Defaults to 5 when absent. RetryOptions replaces a value of 0 with its own default.
        /// </summary>
        [JsonProperty(PropertyName = "retries")]
        public byte Retries { get; set; } = 5;

        [JsonProperty(PropertyName = "saveFileToFileSystem")]
        public bool SaveFileToFileSystem { get; set; }

        [JsonProperty(PropertyName = "userAgent")]
        public string UserAgent { get; set; }

        /// <summary>
        /// Read from the JSON key "debug", not from a key matching the property name.
        /// </summary>
        [JsonProperty(PropertyName = "debug")]
        public ChaosHandlerTest ChaosHandlerTest { get; set; }

        [JsonProperty(PropertyName = "licensedUsers")]
        public bool LicensedUsers { get; set; } = true;

        [JsonProperty("GraphTimeout")]
        public GraphTimeout GraphTimeout { get; set; }

        [JsonProperty("activationCode")]
        public string ActivationCode { get; set; }

        [JsonProperty("archiveBatchSize")]
        public int ArchiveBatchSize { get; set; }

        [JsonProperty("HeartbeatInterval")]
        public int HeartbeatInterval { get; set; } = 180;
    }
}
