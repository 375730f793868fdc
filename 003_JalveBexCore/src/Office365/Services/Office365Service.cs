/*
 * Builds a provider and a service from the injected factories for each call, and lists the
 * tenant's users, groups or sites through them. The user and group lists are async iterators that
 * pass each item on as the inner service yields it. Sites are read in one call and then converted
 * one by one into requests stamped with the task's service GUID. The metadata class supplies the
 * service name and the three connection settings, ordered by weights 0, 1 and 2, with the client
 * secret flagged as secret.
 */
using System.Collections.Immutable;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services.Api;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Services;

/// <summary>
/// The Microsoft 365 service: every feature of the agent belongs to it, and it lists the tenant's
/// users, groups, teams and sites for an import task.
/// </summary>
[ServiceProvider(typeof(Office365ServiceMetadata))]
public sealed class Office365Service(
    ILogger logger,
    Configuration configuration,
    UserService.Factory userServiceFactory,
    UserProvider.Factory userProviderFactory,
    GroupService.Factory groupServiceFactory,
    GroupProvider.Factory groupProviderFactory,
    SiteProvider.Factory siteProviderFactory) : IOffice365Service
{
    /// <summary>
    /// Settable, so a caller can swap the logger that later factory calls receive.
    /// </summary>
    public ILogger Logger { get; set; } = logger;

    public async IAsyncEnumerable<UserRequest> ImportUsersAsync(IImportCloudTask cloudTask, IMSGraphProvider graphProvider)
    {
        // In an async iterator the provider is disposed when the caller finishes or abandons the
        // enumeration, not when this method hands back its enumerable.
        using var userProvider = userProviderFactory(Logger, graphProvider);
        var userService = userServiceFactory(Logger, userProvider, configuration);
        await foreach (var user in userService.GetActiveUsersAsync(cloudTask, configuration.LicensedUsers))
        {
            yield return user;
        }
    }

    public async IAsyncEnumerable<Office365GroupRequest> ImportGroupsAsync(IImportCloudTask cloudTask, IMSGraphProvider graphProvider,
        bool onlyTeamsGroup)
    {
        // Groups follow the same pattern as users; onlyTeamsGroup is passed through to
        // GetActiveGroupsAsync unchanged.
        using var groupProvider = groupProviderFactory(Logger, graphProvider);
        var groupService = groupServiceFactory(Logger, groupProvider);
        await foreach (var group in groupService.GetActiveGroupsAsync(cloudTask, onlyTeamsGroup))
        {
            yield return group;
        }
    }

    /// <summary>
    /// A site that cannot be turned into a request counts as failed and is left out; the others are
    /// still returned.
    /// </summary>
    public async Task<SharePointSiteResult<SharePointSiteRequest>> ImportSitesAsync(IImportCloudTask cloudTask,
        IMSGraphProvider graphProvider, ErrorHandler errorHandler)
    {
        var result = new SharePointSiteResult<SharePointSiteRequest>();
        // The error handler goes to the site provider only; conversion errors below are counted
        // here instead.
        using var siteProvider = siteProviderFactory(Logger, graphProvider, errorHandler);
        var sites = await siteProvider.GetAllSitesForTenantAsync(graphProvider, cloudTask);
        Logger.Debug("Imported sites from sharepoint {Total}", sites.Count);

        // A conversion error is caught per site, so one bad site does not stop the rest, and
        // Success plus Failed always equals sites.Count.
        foreach (var site in sites)
        {
            try
            {
                result.Items.Add(site.ToSharePointSite(cloudTask.CloudSpConfiguration.ServiceGuid));
                result.Success += 1;
            }
            catch (Exception e)
            {
                result.Failed += 1;
                Logger.Error(e, "Error while binding an SharePoint site to a Tallatix site");
            }
        }

        return result;
    }

    /// <summary>
    /// Nothing to release: each provider is disposed within the call that created it.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// The service's name on the management server and the settings every task of it carries.
/// </summary>
public sealed class Office365ServiceMetadata() : ServiceMetadata(new ServiceName("Office 365"),
    [
        new CustomParameterKeyRequest { Name = nameof(ServiceSettingKey.TENANT_ID), DisplayName = "Tenant id", ValueType = SelridorValueType.STRING, Weight = 0 },
        new CustomParameterKeyRequest { Name = nameof(ServiceSettingKey.CLIENT_ID), DisplayName = "Client id", ValueType = SelridorValueType.STRING, Weight = 1 },
        new CustomParameterKeyRequest { Name = nameof(ServiceSettingKey.CLIENT_SECRET), DisplayName = "Client secret", ValueType = SelridorValueType.STRING, Secret = true, Weight = 2 }
    ]);
