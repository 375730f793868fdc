/*
 * Wraps two SharePoint client connections, one for a site and one for the tenant admin site,
 * together with the Graph settings and tenant details used to authenticate them. Fresh contexts
 * are built by `CreateClientContext`, which attaches token authentication for either the site or
 * the admin scope. `UpdateClientContext` swaps the held site context for a different site. Only
 * the two contexts passed to the constructor, or their replacements, are released on disposal.
 */
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Infrastructure.AzureAuth;
using Microsoft.Graph;
using Microsoft.SharePoint.Client;
using Serilog;

namespace JalveBex.Core.Office365.Infrastructure;

public class SharePointContext : IAsyncDisposable
{
    public SharePointContext(ClientContext clientContext, ClientContext contextForAdmin, MSGraphConfig config, TenantDetails tenant)
    {
        ClientContext = clientContext;
        ContextForAdmin = contextForAdmin;
        GraphConfig = config;
        Tenant = tenant;
    }

    public ClientContext ClientContext { get; private set; }

    public ClientContext ContextForAdmin { get; private set; }

    public Microsoft.Graph.Site Site { get; set; } = null!;

    public TenantDetails Tenant { get;}

    public MSGraphConfig GraphConfig { get; }

    /// <summary>
    /// Each call builds a new, separately authenticated context. `isTenantAdmin` selects the admin
    /// token scope, and the caller's URL is used as given.
    /// </summary>
    public ClientContext CreateClientContext(string urlForSite, bool isTenantAdmin)
    {
        var clientContext = new ClientContext(urlForSite);

        var authentication = new OfficeTokenAuthentication(GraphConfig, Tenant.TenantName, isTenantAdmin, OfficeTokenAuthentication.ResourceType.SharePoint);
        authentication.SetClientAuthentication(clientContext);
        return clientContext;
    }

    public ClientContext GetClientContext()
    {
        return ClientContext;
    }

    /// <summary>
    /// The returned context is not stored on this instance, so disposing the `SharePointContext`
    /// does not release it; the caller owns it. The same holds for `GetClientContextForTenant`.
    /// </summary>
    public ClientContext GetClientContextForTenantAdmin()
    {
        return CreateClientContext(Tenant.UrlForAdmin, true);
    }

    public ClientContext GetClientContextForTenant()
    {
        return CreateClientContext(Tenant.Url, false);
    }

    /// <summary>
    /// The old site context is disposed before the replacement is assigned, so any caller still
    /// holding the previous `ClientContext` must not use it afterwards. `ContextForAdmin` is left
    /// unchanged.
    /// </summary>
    public void UpdateClientContext(string siteUrl)
    {
        if (ClientContext != null!)
        {
            ClientContext?.Dispose();
        }

        ClientContext = CreateClientContext(siteUrl, false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool disposed;

    /// <summary>
    /// The `disposed` flag makes repeated calls no-ops. When `disposing` is false, only the flag is
    /// set and neither context is touched.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                ClientContext.Dispose();
                ContextForAdmin.Dispose();
            }

            disposed = true;
        }
    }

    /// <summary>
    /// Disposal is fully synchronous; the returned `ValueTask` is already complete.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return new ValueTask();
    }

    public delegate Task<SharePointContext> CreateSharePointContextFactoryAsync(string siteUrl, ILogger logger, GraphServiceClient client, MSGraphConfig config, CancellationToken token);
}
