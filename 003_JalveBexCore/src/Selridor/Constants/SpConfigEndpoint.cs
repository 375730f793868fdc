/*
 * Relative server route for the agent spconfig endpoint.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class SpConfigEndpoint
    {
        public const string BaseEndpoint = "agent/spconfig";
    }
}
