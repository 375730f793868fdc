/*
 * Logging settings read from the agent configuration under opt-in serialization; a missing key
 * leaves its property at the type default, null for strings and false for flags.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TaskLog
    {
        [JsonProperty(PropertyName = "path")]
        public string Path { get; set; }

        [JsonProperty(PropertyName = "level")]
        public string Level { get; set; }

        [JsonProperty(PropertyName = "console")]
        public bool Console { get; set; }

        [JsonProperty(PropertyName = "auditLog")]
        public bool AuditLog { get; set; }
    }
}
