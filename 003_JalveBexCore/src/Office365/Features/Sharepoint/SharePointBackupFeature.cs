/*
 * Backs up one SharePoint site for a cloud task. ExecuteTaskAsync first checks that the server is
 * at least version 3.18, then looks up the site through Graph and opens a SharePoint context on
 * it. It fetches the task's container protected object and clears the container's deleted flag if
 * it is set. BackupSharePointAsync then starts the site, page library, document library and list
 * backups together and waits for all of them. A missing site is logged rather than thrown, and any
 * other error propagates to the caller.
 */
using System.Collections.Immutable;
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Providers.StageProviders;
using Configuration = JalveBex.Core.DTO.Configuration;
using Site = Microsoft.Graph.Site;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public sealed class SharePointBackupFeatureMetadata : FeatureMetadata, IBackupTask
{
    /// <summary>
    /// Accepts a single custom parameter, force full backup.
    /// </summary>
    public SharePointBackupFeatureMetadata() : base(new FeatureName("SHAREPOINT BACKUP"), "sharepoint", true,
        (
            new CustomParameterKeyRequestBuilder()
                .SetForceFullBackup()
                .Build()
        ).ToImmutableArray())
    {
    }
}

[Feature(FeatureType = typeof(SharePointBackupFeatureMetadata), ServiceType = typeof(Office365Service))]
public sealed class SharePointBackupFeature : IFeature, IFeature<ICloudTask>, IBackupTask
{
    private readonly DocumentLibraryFeatureHelper.Factory _documentLibraryFeatureHelperFactory;
    private readonly DriveItemProvider.Factory _driveItemProviderFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly GraphFactory _graphFactory;
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    private Configuration Configuration { get; }

    /// <summary>
    /// Minimum server version. Only major and minor are compared, because IsServerCompatibleAsync
    /// builds its Version from the first two parts of the server string.
    /// </summary>
    private static Version ServerCompabilityVersion { get; } = new(3, 18);

    public SharePointBackupFeature(Configuration configuration,
        SharePointProvider.Factory sharePointProviderFactory,
        SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
        DriveItemProvider.Factory driveItemProviderFactory,
        GraphFactory graphFactory,
        FeatureHelper.Factory featureHelperFactory,
        DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory
    )
    {
        Configuration = configuration;
        _sharePointProviderFactory = sharePointProviderFactory;
        _driveItemProviderFactory = driveItemProviderFactory;
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _documentLibraryFeatureHelperFactory = documentLibraryFeatureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }


    public ILogger Logger { get; set; }

    public ValueTask DisposeAsync()
    {
        return new ValueTask();
    }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService, Configuration
        configuration,
        ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        // The 'as' cast yields null for any task that is not an ISharePointCloudTask, and the null
        // check turns that into ArgumentNullException before any work starts.
        var cloudTask = task as ISharePointCloudTask;
        ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

        // The feature helper is created outside the try block so that the SiteNotFoundException
        // handler can log through it.
        var featureHelper = _featureHelperFactory.Invoke(task.Guid,
            task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        try
        {
            var documentLibraryFeatureHelper =
                _documentLibraryFeatureHelperFactory.Invoke(task.Guid, task.FeatureId, errorHandler,
                    taskProgressSender, actorMaterializer);
            using var stageProvider = featureHelper.GetStageProvider(task);
            // The version check runs before any Graph or SharePoint connection is made, so a
            // server that is too old fails the task without touching the site.
            if (!await IsServerCompatibleAsync(featureHelper, cloudRestService, cloudTask.CancellationSource.Token))
            {
                throw new Exception(
                    $"Agent could not execute this task. Current server version is too old. Minimal version is {ServerCompabilityVersion}");
            }

            using var graphProvider =
                _graphFactory.Invoke(featureHelper.Logger, cloudTask.GraphConfig, configuration);
                
            // Returns null after five not-found attempts spaced a minute apart. It throws
            // TeamSiteUnavailableException for unauthenticated or generalException errors, and
            // that exception is not caught here.
            var site = await SharePointFeatureHelper.GetSiteAsync(cloudTask.SiteExternalSourceId,
                graphProvider.GraphClient,
                featureHelper, cloudTask.CancellationSource.Token);

            if (site is null)
            {
                throw new SiteNotFoundException();
            }

            await using var sharePointContext =
                await _createSharePointContextFactory.Invoke(site.WebUrl, Logger, graphProvider.GraphClient,
                    cloudTask.GraphConfig, cloudTask.CancellationSource.Token);
            // The site that was looked up is stored on the context before the SharePoint provider
            // is created from that context.
            sharePointContext.Site = site;
            var sharePointProvider =
                _sharePointProviderFactory.Invoke(sharePointContext, featureHelper.Logger, graphProvider,
                    featureHelper.ErrorHandler);
            // The container is the protected object named by FeatureContainerGuid. If the server
            // has it marked deleted, it is patched back to not deleted, and the object returned by
            // UpdateContainerAsync replaces the local copy before any backup uses it.
            var restoredContainer = await RestoreContainerAsync(cloudRestService, cloudTask);
            if (restoredContainer.Deleted)
            {
                var patchRequest = new ProtectedObjectsPatchRequest
                {
                    Deleted = false,
                    ExternalSourceId = restoredContainer.ExternalSourceId
                };

                restoredContainer =
                    await featureHelper.UpdateContainerAsync(cloudTask, restoredContainer.Guid, patchRequest,
                        restoredContainer.Path);
            }

            await BackupSharePointAsync(cloudTask, sharePointContext, site, cloudRestService,
                sharePointProvider, stageProvider,
                graphProvider, restoredContainer, documentLibraryFeatureHelper, featureHelper);

            // Reached only when all four backups finish without throwing.
            featureHelper.SetTaskSummary(cloudTask, true);
        }
        catch (SiteNotFoundException e)
        {
            // Only a missing site is handled here: it is logged, and the method returns normally
            // with no summary set. Every other exception leaves the method.
            featureHelper.Logger.Error("{SharepointSite}, {EMessage}", ProtectedObjectType.SharepointSite, e.Message);
        }
    }

    /// <summary>
    /// Fetches the container by the task's FeatureContainerGuid. A null, empty or whitespace GUID
    /// throws ArgumentException, and a null reply throws InvalidOperationException, so a caller
    /// either gets an object or an exception.
    /// </summary>
    private async Task<ProtectedObjectDetails> RestoreContainerAsync(IPublicCloudRestService cloudRestService,
        ISharePointCloudTask task)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(task.FeatureContainerGuid);

        var backedupContainer =
            await cloudRestService.GetProtectedObjectWithPathAsync(task.FeatureContainerGuid, null,
                task.CancellationSource.Token);
        return backedupContainer ?? throw new InvalidOperationException(
            $"Can't get protected object with path with id '{task.FeatureContainerGuid}'");
    }

    private static async Task<bool> IsServerCompatibleAsync(FeatureHelper featureHelper,
        IPublicCloudRestService service,
        CancellationToken cancellationToken)
    {
        var serverVersionString = await service.GetServerVersionAsync(cancellationToken);
        // Only the first two dot-separated parts are used. "3.20.1" gives 3.20, which passes.
        // "3.9" gives 3.9, which fails, because Version compares minor numbers as integers and 9
        // is less than 18.
        var parts = serverVersionString.Split('.', StringSplitOptions.RemoveEmptyEntries);

        try
        {
            var serverVersion = new Version(int.Parse(parts[0]), int.Parse(parts[1]));
            return serverVersion >= ServerCompabilityVersion;
        }
        catch
        {
            // A string with fewer than two parts, such as "3", indexes past the array, and a
            // non-numeric part fails int.Parse; both throw inside the try. The raw string is then
            // logged and the server is treated as incompatible.
            featureHelper.Logger.Error(
                "The SELRIDOR server has returned version in invalid format. Current value is {ServerVersion}",
                serverVersionString);
        }

        return false;
    }

    private async Task BackupSharePointAsync(ISharePointCloudTask cloudTask,
        SharePointContext sharePointContext,
        Site site,
        IPublicCloudRestService cloudRestService,
        ISharePointProvider sharePointProvider,
        IStageProvider stageProvider,
        IMSGraphProvider graphProvider,
        ProtectedObjectDetails restoredContainer,
        DocumentLibraryFeatureHelper documentLibraryFeatureHelper,
        FeatureHelper featureHelper)
    {
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

        var siteBackupFeature = new SiteBackupFeature(sharePointContext, graphProvider.GraphClient,
            cloudRestService, sharePointProvider, featureHelper, stageProvider
        );

        // A web URL containing "personal" in any letter case is refused before any backup starts.
        // At this point the site backup feature has been constructed but is not yet running.
        if (site.WebUrl.Contains("personal", StringComparison.OrdinalIgnoreCase))
        {
            throw new PersonalSiteIsNotSupportedException(site.WebUrl);
        }

        // None of the four backups is awaited when it starts, so they run concurrently against the
        // same context, providers and container.
        var siteTask = siteBackupFeature.BackupSiteAsync(restoredContainer, site, cloudTask);

        var siteFeature = new PageLibraryBackupFeature(sharePointContext, cloudRestService,
            stageProvider, featureHelper);
        var siteFeatureTask = siteFeature.BackupPagesAsync(site, cloudTask, restoredContainer);

        // The drive item provider is a using declaration and is disposed only when this method
        // ends, which is after WhenAll. Returning before that await would dispose it while the
        // document library backup still uses it.
        using var driveItemProvider = _driveItemProviderFactory.Invoke(featureHelper.Logger, graphProvider,
            featureHelper.ErrorHandler, cloudTask.GraphConfig, cloudTask.SiteExternalSourceId, WellKnownDriveName.SharePoint);

        var documentLibraryFeature = new DocumentLibraryBackupFeature(driveItemProvider, graphProvider.GraphClient,
            sharePointProvider, cloudRestService, stageProvider, featureHelper, documentLibraryFeatureHelper);
        var documentLibrariesTask =
            documentLibraryFeature.BackupDocumentLibrariesAsync(graphProvider.MessageHandler, site, cloudTask,
                restoredContainer);

        var listFeature = new ListBackupFeature(cloudRestService, sharePointProvider, stageProvider, featureHelper);
        var listTask = listFeature.BackupListsAsync(cloudTask, site, restoredContainer);

        // WhenAll waits for every backup even when one of them fails, then rethrows the first
        // failure to ExecuteTaskAsync.
        await Task.WhenAll(siteTask, siteFeatureTask, documentLibrariesTask, listTask);

        featureHelper.SetTaskSummary(cloudTask, true);
    }
}
