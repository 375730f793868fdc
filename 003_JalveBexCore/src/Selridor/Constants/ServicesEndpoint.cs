/*
 * Root URL segment for agent service requests.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class ServicesEndpoint
    {
        public const string BaseEndpoint = "agent/services";
    }
}
