/*
 * Root configuration object; deserialization fails unless the JSON has both "agent" and "server"
 * with non-null values.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AgentConfig
    {
        [JsonProperty(PropertyName = "agent",Required = Required.Always)]
        public Agent Agent { get; set; }

        [JsonProperty(PropertyName = "server", Required = Required.Always)]
        public Server Server { get; set; }
    }
}
