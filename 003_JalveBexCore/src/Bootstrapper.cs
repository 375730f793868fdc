using Autofac;
using JalveBex.Core.Data;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Injection;
using JalveBex.Core.Selridor;
using JalveBex.Core.Services;
using Serilog;

namespace JalveBex.Core;

/// <summary>
/// Everything the agent settles with its management server before it starts working: its
/// credentials (registering when none are stored), the services and features it offers, and the
/// configuration the server holds for it.
/// </summary>
public static class Bootstrapper
{
    public static async Task<StartupConfiguration> ResolveConfigurationAsync(AgentConfig fileConfiguration,
        CancellationToken cancellationToken = default)
    {
        var logger = Log.Logger;

        DTO.Configuration configuration;
        using (var configurationService = new ConfigurationService(new JalveBexContext(),
                   (server, restLogger, handlerFactory) => new RestClient(server, restLogger, handlerFactory), logger))
        {
            configuration = await configurationService.ResolveConfigurationAsync(fileConfiguration, cancellationToken);
        }

        var services = new Scanner(logger).Scan(typeof(Bootstrapper).Assembly);

        // The server's guids for the services and features are not needed to reach the server,
        // so a container over the scanned list serves for the synchronisation.
        await using var container = Container.Create(new StartupConfiguration(configuration, services));
        using var restService = (CloudRestService)container.Resolve<CloudRestService.Factory>()(null, null);

        var (syncedServices, remoteAgentConfig) =
            await restService.SyncServiceProviderConfigurationAsync(services, configuration.SelridorSettings, cancellationToken);
        await restService.SignalAgentStartingAsync(configuration.Guid, cancellationToken);

        if (remoteAgentConfig != null)
        {
            configuration.UpdateRemoteConfig(remoteAgentConfig);
        }

        return new StartupConfiguration(configuration, syncedServices);
    }
}
