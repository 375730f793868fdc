/*
 * Restores a whole SharePoint site for a cloud task. ExecuteTaskAsync builds the providers and a
 * SharePoint context, loads the site's stored metadata, and has SiteRestoreFeature produce a site
 * status that carries a web URL. The list, page library and document library restores then run one
 * after another. Navigation, owner and page publishing steps follow on the restored site, and the
 * task summary is set last.
 */
using System.Collections.Immutable;
using Akka.Streams;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Feature;
using Configuration = JalveBex.Core.DTO.Configuration;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Office365.DTO.SharePoint;
using Serilog;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Infrastructure.Exceptions;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public sealed class SharePointRestoreFeatureMetadata : FeatureMetadata
{
    /// <summary>
    /// Declares the same parameters as the page library restore except the destination key:
    /// deleted, include in restore, overwrite and point in time.
    /// </summary>
    public SharePointRestoreFeatureMetadata() : base(new FeatureName("SHAREPOINT RESTORE"), "sharepoint", true,
        (
            new CustomParameterKeyRequestBuilder()
                .SetDeleted()
                .SetIncludeInRestore()
                .SetOverwrite()
                .SetPointInTime()
                .Build()
        ).ToImmutableArray())
    {
    }
}



[Feature(FeatureType = typeof(SharePointRestoreFeatureMetadata), ServiceType = typeof(Office365Service))]
public sealed class SharePointRestoreFeature : IFeature, IFeature<ICloudTask>
{
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly GraphFactory _graphFactory;
    private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly DocumentLibraryFeatureHelper.Factory _documentLibraryFeatureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    public ILogger Logger { get; set; }


    public SharePointRestoreFeature(SharePointProvider.Factory sharePointProviderFactory,
        SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
        GraphFactory graphFactory, OneDriveUploadSessionHandler uploadSessionHandler, FeatureHelper.Factory featureHelperFactory, DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory)
    {
        _sharePointProviderFactory = sharePointProviderFactory;
        _graphFactory = graphFactory;
        _uploadSessionHandler = uploadSessionHandler;
        _featureHelperFactory = featureHelperFactory;
        _documentLibraryFeatureHelperFactory = documentLibraryFeatureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }

    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService,
        Configuration configuration,
        ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        // Both helpers are built before the cast check, so they are created even for a task that
        // the next lines reject.
        var featureHelper = _featureHelperFactory.Invoke(task.Guid,
            task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        var documentLibraryFeatureHelper =
            _documentLibraryFeatureHelperFactory.Invoke(task.Guid, task.FeatureId, errorHandler,
                taskProgressSender, actorMaterializer);
        var cloudTask = task as ISharePointCloudTask;
        ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

        using var stageProvider = featureHelper.GetStageProvider(cloudTask);
        using var graphProvider =
            _graphFactory.Invoke(Logger, cloudTask.GraphConfig, configuration);

        // A null site is not turned into SiteNotFoundException here, as it is in the backup and
        // page library restore tasks. Instead, the conditional access on the next statement hands
        // a null web URL to the context factory.
        var site = await SharePointFeatureHelper.GetSiteAsync(cloudTask.SiteExternalSourceId,
            graphProvider.GraphClient, featureHelper,
            task.CancellationSource.Token);


        await using var sharePointContext = await _createSharePointContextFactory.Invoke(site?.WebUrl, Logger, graphProvider.GraphClient,
            cloudTask.GraphConfig, cloudTask.CancellationSource.Token);

        var sharePointProvider =
            _sharePointProviderFactory.Invoke(sharePointContext, featureHelper.Logger, graphProvider,
                featureHelper.ErrorHandler);

        var siteRestoreFeature = new SiteRestoreFeature(sharePointContext, sharePointProvider, graphProvider.GraphClient,
            cloudRestService, featureHelper, configuration, stageProvider);

        var documentLibraryRestoreFeature = new DocumentLibraryRestoreFeature(graphProvider.GraphClient,
            sharePointProvider, cloudRestService, stageProvider, _uploadSessionHandler, featureHelper, documentLibraryFeatureHelper);

        var listRestoreFeature = new ListRestoreFeature(sharePointProvider, graphProvider.GraphClient,
            cloudRestService, stageProvider, featureHelper, configuration);

        var pageRestoreFeature = new PageLibraryRestoreFeature(sharePointContext, sharePointProvider, cloudRestService,
            stageProvider, featureHelper, configuration);

        // Site metadata comes from the cloud service by SiteGuid and must be present. It feeds the
        // site restore, navigation, owner and publishing steps.
        var siteMetadata = await cloudRestService.GetSiteMetadataAsync(cloudTask.SiteGuid,
            cloudTask.CancellationSource.Token);
        ArgumentNullException.ThrowIfNull(siteMetadata, nameof(siteMetadata));

        // The status reports the outcome of the site restore together with its web URL. An Error
        // status stops the task with ArgumentException, and a missing web URL throws
        // ArgumentNullException.
        var siteStatus =
            await siteRestoreFeature.ExecuteTaskWithResultAsync(cloudTask, siteMetadata, ProtectedObjectType.SharepointSite);


        if (siteStatus.Status is SiteStatus.Error)
        {
            throw new ArgumentException("SiteId");
        }

        ArgumentNullException.ThrowIfNull(siteStatus.WebUrl);

        // The list, page and document library steps receive only the task, so the status is stored
        // on it before they run.
        cloudTask.SiteStatus = siteStatus;

        // site feature restore
        await listRestoreFeature.RestoreListsAsync(cloudTask);
        
        // When restoring pages feature, if document library contains HTML type files, these files will be restored as web pages.
        // These pages are also part of pages restore.
        await pageRestoreFeature.ForceRestorePagesAsync(cloudTask);
        // Each step is awaited before the next one starts, so document libraries are restored only
        // after pages, and a failure in any step skips all later steps.
        await documentLibraryRestoreFeature.RestoreDocumentLibrariesAsync(cloudTask);

        // Navigation is restored from the stored metadata onto the web URL reported by the site
        // status.
        await siteRestoreFeature.RestoreNavigationAsync(siteStatus.WebUrl, siteMetadata);

        await siteRestoreFeature.RestoreOwnerSiteIsNotSetAsync(siteMetadata);

        // Publishing runs after every content step, so it works on the site as those steps left
        // it.
        await siteRestoreFeature.PublishAllPages(siteStatus.WebUrl, siteMetadata);

        // Reached only if every earlier step completed without throwing.
        featureHelper.SetTaskSummary(cloudTask);
    }
}
