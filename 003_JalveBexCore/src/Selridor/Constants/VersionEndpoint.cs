/*
 * Root URL segment for the agent version request.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class VersionEndpoint
    {
        public const string BaseEndpoint = "agent/version";
    }
}
