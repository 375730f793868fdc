/*
 * Read-only set of string settings for a service and its tenant's app credentials, exposed through
 * getters only.
 */
namespace JalveBex.Core.Services.Api
{
    public interface IServiceProviderConfiguration
    {
        string ServiceGuid { get; }
        string ServiceName { get; }
        string ClientId { get; }
        string ClientSecret { get; }
        string GraphAddress { get; }
        string TenantId { get; }
        string UserName { get; }
    }
}
