using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO
{
    /// <summary>
    ///     The server's answer to a heartbeat: when the agent's configuration last changed there.
    /// </summary>
    public class HeartBeatDetails
    {
        [JsonProperty("agentConfigUpdateTime")]
        public long AgentConfigUpdateTime { get; set; }
    }
}
