/*
 * Top-level agent settings: the "agent" key maps to the local section, and the "server" key must
 * be present but may be null.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public class AgentConfig
{
    [JsonProperty(PropertyName = "agent")] public LocalAgentConfigSection Agent { get; set; }

    [JsonProperty(PropertyName = "server", Required = Required.AllowNull)]
    public ServerConfigSection Server { get; set; }
}
