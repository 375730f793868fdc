/*
 * URL segments for agent requests: the agent/agents root plus heartbeat, configuration and reset
 * segments.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class AgentsEndpoint
    {
        public const string BaseEndpoint = "agent/agents";
        public const string Heartbeat = "heartbeat";
        public const string AgentConfig = "agent-config";
        public const string Reset = "reset";
    }
}
