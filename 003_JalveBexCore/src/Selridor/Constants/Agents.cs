/*
 * Base route for agent calls; being const, attribute arguments can use it.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class Agents
    {
        public const string BaseEndpoint = "agent/agents";
    }
}
