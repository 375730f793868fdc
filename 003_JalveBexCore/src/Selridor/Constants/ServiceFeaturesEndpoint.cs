/*
 * Root URL segment for agent service feature requests.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class ServiceFeaturesEndpoint
    {
        public const string BaseEndpoint = "agent/service-features";
    }
}
