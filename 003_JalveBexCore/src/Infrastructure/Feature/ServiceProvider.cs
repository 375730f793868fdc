/*
 * Delegate type that resolves a service name to its IServiceProvider.
 */
namespace JalveBex.Core.Infrastructure.Feature
{
    public static class ServiceProvider
    {
        public delegate IServiceProvider Resolve(ServiceName service);
    }
}
