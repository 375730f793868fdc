/*
 * Credentials and addresses for one service: identifiers, client ID and secret, Graph address,
 * tenant, user name and password.
 */
namespace JalveBex.Core.Selridor
{
    public interface IServiceConfig
    {
        string ServiceGuid { get; }
        string ServiceName { get; }
        string ClientId { get; }
        string ClientSecret { get; }
        string GraphAddress { get; }
        string TenantId { get; }
        string UserName { get; }
        string UserPassword { get; }
    }
}
