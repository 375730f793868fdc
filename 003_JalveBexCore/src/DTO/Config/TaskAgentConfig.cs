/*
 * Task-side agent identity and heartbeat interval. There are no defaults, so a missing
 * HeartbeatInterval key leaves it at 0.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public sealed class TaskAgentConfig
{
    [JsonProperty("guid")] public string Guid { get; set; }

    [JsonProperty("name")] public string Name { get; set; }

    [JsonProperty("HeartbeatInterval")] public int HeartbeatInterval { get; set; }
}
