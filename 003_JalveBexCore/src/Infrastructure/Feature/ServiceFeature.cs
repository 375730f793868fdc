/*
 * Delegate type that resolves a service and feature name pair to an IFeature.
 */
namespace JalveBex.Core.Infrastructure.Feature
{
    public static class ServiceFeature
    {
        public delegate IFeature Resolve(ServiceName service, FeatureName feature);
    }
}
