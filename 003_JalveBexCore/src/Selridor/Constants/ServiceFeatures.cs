/*
 * Base route for service feature calls; const, so attribute arguments can use it.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class ServiceFeatures
    {
        public const string BaseEndpoint = "agent/service-features";
    }
}
