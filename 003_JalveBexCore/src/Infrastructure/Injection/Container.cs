/*
 * Builds the Autofac container from which the agent gets its collaborators, most of them as
 * factory delegates that close over locals taken from the startup configuration. Only four
 * components are marked SingleInstance: the cloud client factory, the heartbeat service, the
 * staging space monitor and the feature toggle manager. The Register lambdas resolve an
 * IComponentContext and keep it, so what a delegate needs is looked up each time that delegate is
 * called. The RegisterInstance lambdas capture only locals of Create. The lookup delegates at the
 * end give null for a name that was never registered, instead of throwing.
 */
using Autofac;
using Azure.Identity;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Infrastructure.Services;
using JalveBex.Core.Infrastructure.Staging;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Features.Teams;
using JalveBex.Core.Office365.Features.Teams.Backup;
using JalveBex.Core.Office365.Features.Teams.Restore;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Mappers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Cloud;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.Throttling;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Selridor;
using JalveBex.Core.Services;
using JalveBex.Core.Services.StagingMonitor;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using BaseHttpMessageHandler = JalveBex.Core.SelridorRestCommunication.BaseHttpMessageHandler;
using IServiceProvider = JalveBex.Core.Infrastructure.Feature.IServiceProvider;
using ServiceFeature = JalveBex.Core.Infrastructure.Feature.ServiceFeature;

namespace JalveBex.Core.Infrastructure.Injection;

/// <summary>
/// Builds the agent's container. The factory delegates take other parameters than the
/// constructors they stand for, so each is registered by hand; the services and features found by
/// the scanner are keyed by their service name and by (service name, feature name).
/// </summary>
public static class Container
{
    /// <summary>
    /// One scope array shared by every MSGraphProvider that the graph factory below builds.
    /// </summary>
    private static readonly string[] GraphScopes = ["https://graph.microsoft.com/.default"];

    /// <summary>
    /// The server address and the authentication options are fixed here when the container is
    /// built. Values such as ServerRetries, RetryTime and IgnoreCertificate are read from the same
    /// configuration object each time a delegate runs, so they follow later changes to it.
    /// </summary>
    public static IContainer Create(StartupConfiguration startupConfiguration)
    {
        var configuration = startupConfiguration.Configuration;
        var credentials = configuration.Credentials;
        var serverAddress = configuration.ServerAddress;
        // This one instance is registered and handed to every authenticating RestClient, so all of
        // them log in with the stored credentials' Guid and Password.
        var authenticationOptions = new AuthenticationOptions(credentials.Guid, credentials.Password, serverAddress);
        var builder = new ContainerBuilder();

        // The container keeps the logger as it is now; replacing Log.Logger later does not change
        // what the container hands out.
        builder.RegisterInstance(Log.Logger).As<ILogger>();
        builder.RegisterInstance(configuration);
        builder.RegisterInstance(authenticationOptions);

        // The management server
        builder.RegisterInstance<HttpMessageHandlerFactory>((_, _) => BaseHttpMessageHandler.Create(configuration.IgnoreCertificate));
        // Clients from this factory put the server's AuthenticationHandler in front of a fresh
        // base handler. The WithHandler variant below leaves the handler entirely to the caller
        // and adds no authentication.
        builder.RegisterInstance<RestClient.Factory>((server, logger) => new RestClient(server, logger,
            new Selridor.AuthenticationHandler(logger, BaseHttpMessageHandler.Create(configuration.IgnoreCertificate), authenticationOptions)));
        builder.RegisterInstance<RestClient.WithHandler>((server, logger, handlerFactory) => new RestClient(server, logger, handlerFactory));
        builder.RegisterType<CloudClientFactory>().SingleInstance();
        // The delegate is Create on the single CloudClientFactory, so every cloud client comes
        // from one shared instance.
        builder.Register<CloudClientFactory.Factory>(c => c.Resolve<CloudClientFactory>().Create);
        builder.RegisterInstance<CloudMapper.Factory>(logger => new CloudMapper(logger));
        builder.Register<CloudProtectedObjectProvider.Factory>(c =>
        {
            // These three are resolved when the factory itself is resolved, not on each call. The
            // delegate's second (logger) argument is discarded in favour of the container's
            // logger.
            var (logger, clients, mappers) = (c.Resolve<ILogger>(), c.Resolve<CloudClientFactory.Factory>(), c.Resolve<CloudMapper.Factory>());
            return (taskId, _) => new CloudProtectedObjectProvider(taskId, logger, clients, mappers, serverAddress,
                configuration.ServerRetries, configuration.RetryTime);
        });
        builder.Register<CloudEntityProvider.Factory>(c =>
        {
            var (clients, mappers) = (c.Resolve<CloudClientFactory.Factory>(), c.Resolve<CloudMapper.Factory>());
            // Unlike the protected object provider, this factory uses the caller's logger and
            // builds its client for an https address made from the server address, together with
            // the task id.
            return (taskId, logger) => new CloudEntityProvider(clients($"https://{serverAddress}", taskId, logger), mappers, logger);
        });
        builder.Register<CloudUnprotectedObjectProvider.Factory>(c =>
        {
            var (logger, clients, mappers) = (c.Resolve<ILogger>(), c.Resolve<CloudClientFactory.Factory>(), c.Resolve<CloudMapper.Factory>());
            // Here the caller's logger is discarded, and both the client and the provider get the
            // container's logger.
            return (taskId, _) => new CloudUnprotectedObjectProvider(clients($"https://{serverAddress}", taskId, logger), mappers, logger);
        });
        builder.Register<CloudAsyncJobProvider.Factory>(c =>
        {
            var (logger, clients) = (c.Resolve<ILogger>(), c.Resolve<CloudClientFactory.Factory>());
            return taskId => new CloudAsyncJobProvider(taskId, logger, serverAddress, clients);
        });
        builder.Register<CloudTaskProvider.Factory>(c =>
        {
            var (logger, clients, mappers) = (c.Resolve<ILogger>(), c.Resolve<CloudClientFactory.Factory>(), c.Resolve<CloudMapper.Factory>());
            return (taskId, _) => new CloudTaskProvider(clients($"https://{serverAddress}", taskId, logger), mappers, logger);
        });
        builder.Register<CloudRestService.Factory>(c =>
        {
            // The c passed to a Register lambda must not be kept past the callback, so a resolved
            // IComponentContext is captured instead. Every CloudRestService then gets freshly
            // resolved provider factories. Bootstrapper calls this factory with a null task id and
            // a null feature id for the startup synchronisation.
            var context = c.Resolve<IComponentContext>();
            return (taskId, featureId) => new CloudRestService(taskId, featureId, context.Resolve<ILogger>(),
                context.Resolve<RestClient.Factory>(), context.Resolve<CloudProtectedObjectProvider.Factory>(),
                context.Resolve<CloudEntityProvider.Factory>(), context.Resolve<CloudUnprotectedObjectProvider.Factory>(),
                context.Resolve<CloudAsyncJobProvider.Factory>(), context.Resolve<CloudTaskProvider.Factory>(),
                serverAddress, configuration.ServerRetries, configuration.RetryTime);
        });
        // The class is chosen by task type. Any type not listed falls back to a plain CloudTask;
        // for example, a dto whose type is TaskType.TeamsTask yields a TeamsCloudTask.
        builder.RegisterInstance<CloudTask.Factory>(taskDto => taskDto.Type switch
        {
            TaskType.UserTask => new UserCloudTask(taskDto, configuration),
            TaskType.ImportTask => new ImportCloudTask(taskDto, configuration),
            TaskType.SharePointTask => new SharePointCloudTask(taskDto, configuration),
            TaskType.GroupTask => new GroupCloudTask(taskDto, configuration),
            TaskType.TeamsTask => new TeamsCloudTask(taskDto, configuration),
            TaskType.VerificationTask => new DataVerificationCloudTask(taskDto, configuration),
            _ => new CloudTask(taskDto, configuration)
        });
        builder.Register<CloudService.Factory>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            // The second argument is discarded; the service gets the container's logger and the
            // task and cloud factories.
            return (taskId, _) => new CloudService(taskId, context.Resolve<ILogger>(), context.Resolve<CloudTask.Factory>(),
                context.Resolve<CloudClientFactory.Factory>(), context.Resolve<CloudMapper.Factory>(), serverAddress);
        });
        builder.RegisterType<HeartbeatService>().SingleInstance();

        // One task
        builder.RegisterInstance<ErrorHandler.Factory>(() => new ErrorHandler());
        builder.RegisterInstance<TaskProgressSender.Factory>((logger, restService, errorHandler, taskId, featureId, taskState, cancellation) =>
            new TaskProgressSender(logger, restService, errorHandler, taskId, featureId, taskState, cancellation));
        builder.Register(c => new StagingSpaceMonitorService(c.Resolve<ILogger>(), new VolumeStatusProvider()))
            .As<IStagingSpaceMonitorService>().SingleInstance();
        builder.RegisterType<FeatureToggleManager>().As<IFeatureToggleManager>().SingleInstance();
        builder.Register<FilesystemStageProvider.Factory>(c =>
        {
            var monitor = c.Resolve<IStagingSpaceMonitorService>();
            return (logger, restService, stagePath) => new FilesystemStageProvider(logger, restService, monitor, stagePath);
        });
        builder.Register<FeatureHelper.Factory>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            // Each call builds a new FeatureHelper around the caller's task, feature, error
            // handler, progress sender and materializer. It also gets the factories it needs to
            // reach the server and the stage.
            return (taskId, featureId, errorHandler, progressSender, materializer) => new FeatureHelper(taskId, featureId,
                errorHandler, progressSender, materializer, context.Resolve<ILogger>(), configuration,
                context.Resolve<CloudRestService.Factory>(), context.Resolve<FilesystemStageProvider.Factory>());
        });
        builder.Register<SynchronizationService.Factory>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            return (taskId, featureId, errorHandler, progressSender, materializer) =>
            {
                var logger = context.Resolve<ILogger>();
                // One FeatureHelper per call is shared by the users, groups and sites
                // synchronisers and by the SynchronizationService itself, so all four report
                // through the same error handler and progress sender.
                var featureHelper = context.Resolve<FeatureHelper.Factory>()(taskId, featureId, errorHandler, progressSender, materializer);
                return new SynchronizationService(logger, context.Resolve<CloudRestService.Factory>(),
                    new UsersSynchronizationService(logger, featureHelper), new GroupsSynchronizationService(logger, featureHelper),
                    new SitesSynchronizationService(logger, featureHelper), context.Resolve<CloudService.Factory>(),
                    context.Resolve<ServiceProvider.Resolve>(), context.Resolve<ServiceFeature.Resolve>(),
                    context.Resolve<MSGraphProvider.GraphFactory>(), featureHelper, configuration,
                    context.Resolve<IFeatureToggleManager>());
            };
        });

        // Microsoft 365
        builder.RegisterInstance<ThrottlingHttpProvider.Factory>((logger, authenticationProvider, agentConfiguration, maxRunningRequests) =>
            new ThrottlingHttpProvider(logger, authenticationProvider, agentConfiguration, maxRunningRequests));
        builder.Register<MSGraphProvider.GraphFactory>(c =>
        {
            var throttlingProviders = c.Resolve<ThrottlingHttpProvider.Factory>();
            // Each call makes a new ClientSecretCredential from the tenant id, client id and
            // secret in graphConfig, asks it for GraphScopes, and places it behind a
            // ThrottlingHttpProvider given maxRunningRequests.
            return (logger, graphConfig, agentConfiguration, maxRunningRequests) => new MSGraphProvider(throttlingProviders(logger,
                new TokenCredentialAuthProvider(new ClientSecretCredential(graphConfig.TenantId, graphConfig.ClientId, graphConfig.ClientSecret), GraphScopes),
                agentConfiguration, maxRunningRequests));
        });
        builder.RegisterInstance<UserProvider.Factory>((logger, graphProvider) => new UserProvider(logger, graphProvider));
        // The third argument is discarded; the service takes only the logger and the user
        // provider.
        builder.RegisterInstance<UserService.Factory>((logger, userProvider, _) => new UserService(logger, userProvider));
        builder.RegisterInstance<GroupProvider.Factory>((logger, graphProvider) => new GroupProvider(logger, graphProvider));
        builder.RegisterInstance<GroupService.Factory>((logger, groupProvider) => new GroupService(logger, groupProvider));
        builder.RegisterInstance<SharePointContext.CreateSharePointContextFactoryAsync>(async (siteUrl, _, client, graphConfig, token) =>
        {
            // The tenant's contexts are made the way SharePointContext makes them for other sites.
            var tenant = await TenantDetails.CreateAsync(client, graphConfig, token);
            var contexts = new SharePointContext(null!, null!, graphConfig, tenant);
            // Tenant details are fetched on every call. A null siteUrl opens a context on the
            // tenant's own URL, and the admin context comes from the same helper instance.
            return new SharePointContext(contexts.CreateClientContext(siteUrl ?? tenant.Url, false),
                contexts.GetClientContextForTenantAdmin(), graphConfig, tenant);
        });
        builder.RegisterInstance<Office365.Providers.SharePointProvider.SharePointProvider.Factory>((sharePointContext, logger, graphProvider, errorHandler) =>
            new Office365.Providers.SharePointProvider.SharePointProvider(sharePointContext, logger, graphProvider, errorHandler));
        builder.Register<SiteProvider.Factory>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            // The SharePoint context and provider factories are resolved again on each call, not
            // when the site provider factory is resolved.
            return (logger, graphProvider, errorHandler) => new SiteProvider(logger,
                context.Resolve<SharePointContext.CreateSharePointContextFactoryAsync>(),
                context.Resolve<Office365.Providers.SharePointProvider.SharePointProvider.Factory>(), graphProvider, errorHandler);
        });

        // What the features take
        builder.RegisterType<TransferTimeHandler>();
        builder.RegisterInstance<DriveItemProvider.Factory>((logger, graphProvider, errorHandler, graphConfig, ownerId, driveName) =>
            new DriveItemProvider(logger, graphProvider, errorHandler, graphConfig, ownerId, driveName));
        builder.Register<DocumentLibraryFeatureHelper.Factory>(c =>
        {
            var featureHelperFactory = c.Resolve<FeatureHelper.Factory>();
            return (taskId, featureId, errorHandler, progressSender, materializer) =>
                new DocumentLibraryFeatureHelper(featureHelperFactory(taskId, featureId, errorHandler, progressSender, materializer));
        });
        // The ten-parameter generic factory is shared by several item kinds. Drive items use the
        // logger, the graph provider, the graph config, the user id (fourth argument), the feature
        // helper (eighth) and the drive name (tenth), and take their error handler from the
        // feature helper. Mail folders, contact folders and calendars use only the logger and the
        // graph provider.
        builder.RegisterInstance<ProviderBase.Factory<DriveItem>>((logger, graphProvider, graphConfig, userId, _, _, _, featureHelper, _, driveName) =>
            new DriveItemProvider(logger, graphProvider, featureHelper.ErrorHandler, graphConfig, userId, driveName));
        builder.RegisterInstance<ProviderBase.Factory<MailFolder>>((logger, graphProvider, _, _, _, _, _, _, _, _) =>
            new MailFolderProvider(logger, graphProvider));
        builder.RegisterInstance<MessageProvider.Factory>((logger, transferTimeHandler, agentConfiguration, graphProvider) =>
            new MessageProvider(logger, transferTimeHandler, agentConfiguration, graphProvider));
        // One EWS provider serves both interfaces (IEWSProvider.2 and IEWSProviderLegacy hold the same members).
        builder.RegisterInstance<EWSProviderLegacy.Factory>((logger, agentConfiguration, graphConfig, email, featureHelper) =>
            new EWSProviderLegacy(logger, agentConfiguration, graphConfig, email, featureHelper));
        builder.RegisterInstance<EWSProvider.Factory>((logger, agentConfiguration, graphConfig, email, featureHelper) =>
            new EWSProviderLegacy(logger, agentConfiguration, graphConfig, email, featureHelper));
        builder.RegisterInstance<OneDriveProvider.Factory>((logger, graphProvider) => new OneDriveProvider(logger, graphProvider));
        builder.RegisterType<OneDriveUploadSessionHandler>();
        builder.RegisterInstance<ContactProvider.Factory>((logger, transferTimeHandler, agentConfiguration, graphProvider) =>
            new ContactProvider(logger, transferTimeHandler, agentConfiguration, graphProvider));
        builder.RegisterInstance<ContactFolderProvider.Factory>((logger, graphProvider, _) => new ContactFolderProvider(logger, graphProvider));
        builder.RegisterInstance<ProviderBase.Factory<ContactFolder>>((logger, graphProvider, _, _, _, _, _, _, _, _) =>
            new ContactFolderProvider(logger, graphProvider));
        builder.RegisterInstance<EventProvider.Factory>((logger, graphProvider, transferTimeHandler, agentConfiguration, additionalProperties) =>
            new EventProvider(logger, graphProvider, transferTimeHandler, agentConfiguration, additionalProperties));
        // The Teams backup factories discard their first argument and build each feature from the
        // graph provider, the rest service, the feature helper and the stage provider.
        builder.RegisterInstance<BackupFeatureBase.BackupFactory<TeamsUserChatsBackupFeature>>((_, graphProvider, restService, featureHelper, stageProvider) =>
            new TeamsUserChatsBackupFeature(graphProvider, restService, featureHelper, stageProvider));
        builder.RegisterInstance<TeamsFeature.RestoreFactory<TeamsUserChatsRestoreFeature>>((_, graphProvider, restService, featureHelper) =>
            new TeamsUserChatsRestoreFeature(graphProvider, restService, featureHelper));
        builder.RegisterInstance<ProviderBase.Factory<Calendar>>((logger, graphProvider, _, _, _, _, _, _, _, _) =>
            new CalendarProvider(logger, graphProvider));
        builder.RegisterInstance<AttachmentProvider.Factory>((logger, transferTimeHandler, graphProvider) =>
            new AttachmentProvider(logger, transferTimeHandler, graphProvider));
        builder.RegisterInstance<BackupFeatureBase.BackupFactory<TeamsCoreBackupFeature>>((_, graphProvider, restService, featureHelper, stageProvider) =>
            new TeamsCoreBackupFeature(graphProvider, restService, featureHelper, stageProvider));
        builder.RegisterInstance<BackupFeatureBase.BackupFactory<TeamsChannelBackupFeature>>((_, graphProvider, restService, featureHelper, stageProvider) =>
            new TeamsChannelBackupFeature(graphProvider, restService, featureHelper, stageProvider));
        builder.Register<BackupFeatureBase.BackupFactory<TeamsSharePointBackupFeature>>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            // Beyond the usual four arguments, this backup feature gets the SharePoint context,
            // SharePoint provider, drive item and document library helper factories, resolved on
            // each call.
            return (_, graphProvider, restService, featureHelper, stageProvider) => new TeamsSharePointBackupFeature(graphProvider, restService,
                featureHelper, stageProvider, context.Resolve<SharePointContext.CreateSharePointContextFactoryAsync>(),
                context.Resolve<Office365.Providers.SharePointProvider.SharePointProvider.Factory>(), context.Resolve<DriveItemProvider.Factory>(),
                context.Resolve<DocumentLibraryFeatureHelper.Factory>());
        });

        // The restore factories discard their first argument; unlike the backups, they take no
        // stage provider.
        builder.RegisterInstance<TeamsFeature.RestoreFactory<TeamsMemberRestoreFeature>>((_, graphProvider, restService, featureHelper) =>
            new TeamsMemberRestoreFeature(graphProvider, restService, featureHelper));
        builder.RegisterInstance<TeamsFeature.RestoreFactory<TeamsChannelTabsRestoreFeature>>((_, graphProvider, restService, featureHelper) =>
            new TeamsChannelTabsRestoreFeature(graphProvider, restService, featureHelper));
        builder.RegisterInstance<TeamsFeature.RestoreFactory<TeamsChannelMessageRestoreFeature>>((_, graphProvider, restService, featureHelper) =>
            new TeamsChannelMessageRestoreFeature(graphProvider, restService, featureHelper));
        builder.Register<TeamsFeature.RestoreFactory<TeamsChannelRestoreFeature>>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            // Channel restore builds on the message and tabs restore factories. Because these are
            // resolved when the delegate runs, the order in which they are registered does not
            // matter.
            return (_, graphProvider, restService, featureHelper) => new TeamsChannelRestoreFeature(
                context.Resolve<TeamsFeature.RestoreFactory<TeamsChannelMessageRestoreFeature>>(),
                context.Resolve<TeamsFeature.RestoreFactory<TeamsChannelTabsRestoreFeature>>(), context.Resolve<DocumentLibraryFeatureHelper.Factory>(),
                context.Resolve<SharePointContext.CreateSharePointContextFactoryAsync>(),
                context.Resolve<Office365.Providers.SharePointProvider.SharePointProvider.Factory>(), graphProvider,
                context.Resolve<OneDriveUploadSessionHandler>(), restService, featureHelper, configuration);
        });
        builder.Register<TeamsFeature.RestoreFactory<TeamsSharePointRestoreFeature>>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            return (_, graphProvider, restService, featureHelper) => new TeamsSharePointRestoreFeature(
                context.Resolve<SharePointContext.CreateSharePointContextFactoryAsync>(), graphProvider, restService, featureHelper,
                context.Resolve<Office365.Providers.SharePointProvider.SharePointProvider.Factory>());
        });
        // Services and features found by the scanner
        foreach (var serviceProvider in startupConfiguration.ServiceProviders)
        {
            // The metadata name is the key. If two scanned services share a name, Autofac resolves
            // the one registered later for that key.
            var serviceName = serviceProvider.Registration.Metadata.Name;
            // Services and features are constructed by Autofac, so every parameter of their
            // constructors must be resolvable from the registrations above.
            builder.RegisterType(serviceProvider.Registration.Type).Keyed<IServiceProvider>(serviceName);
            foreach (var feature in serviceProvider.Features)
            {
                // The key is a value tuple of the service name and the feature name. Features with
                // the same name under different services therefore stay apart, and a lookup
                // succeeds only with an equal pair.
                builder.RegisterType(feature.Type).Keyed<IFeature>((serviceName, feature.Metadata.Name));
            }
        }

        builder.Register<ServiceProvider.Resolve>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            // This returns null for an unknown service name instead of throwing, so callers must
            // check the result.
            return serviceName => context.ResolveOptionalKeyed<IServiceProvider>(serviceName);
        });
        builder.Register<ServiceFeature.Resolve>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            // This returns null when the service has no feature of that name.
            return (serviceName, featureName) => context.ResolveOptionalKeyed<IFeature>((serviceName, featureName));
        });

        builder.RegisterType<Agent>();
        // The caller owns the built container; disposing it, as Bootstrapper does with await
        // using, disposes the disposable components the container resolved.
        return builder.Build();
    }
}
