/*
 * Runs a SharePoint site restore as a cloud task. The metadata class registers the feature's name,
 * its area and the restore parameter keys it accepts. ExecuteTaskAsync finds the site through
 * Microsoft Graph and opens a SharePoint context on the site's URL. It then builds a provider from
 * that context and passes the work to SiteRestoreFeature. Each disposable it creates lives only
 * for that one call.
 */
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public sealed class SiteRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// Declares the deleted, include-in-restore, overwrite and point-in-time parameter keys, each
    /// passed null to its setter.
    /// </summary>
    public SiteRestoreTaskMetadata()
        : base(new FeatureName("SHAREPOINT SITE RESTORE"), "sharepoint", true,
              new CustomParameterKeyRequestBuilder()
                            .SetDeleted(null)
                            .SetIncludeInRestore(null)
                            .SetOverwrite(null)
                            .SetPointInTime(null)
                            .Build().ToImmutableArray())
    {
    }
}

[Feature(typeof(SiteRestoreTaskMetadata), typeof(Services.Office365Service))]
public sealed class SiteRestoreTask : IFeature, IFeature<ICloudTask>
{
    /// <summary>
    /// Factories injected through the constructor, so each ExecuteTaskAsync call builds its own
    /// helpers, clients and contexts.
    /// </summary>
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    public SiteRestoreTask(SharePointProvider.Factory sharePointProviderFactory, SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory, GraphFactory graphFactory,
        FeatureHelper.Factory featureHelperFactory)
    {
        _sharePointProviderFactory = sharePointProviderFactory;
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }

    /// <summary>
    /// Nothing to release here, because every resource is scoped and disposed inside
    /// ExecuteTaskAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
    }

    public ILogger Logger { get; set; }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService, Configuration configuration, ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        // A task that is not an ISharePointCloudTask becomes null here, which the next line turns
        // into an ArgumentNullException.
        ISharePointCloudTask? cloudTask = task as ISharePointCloudTask;

        ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);

        FeatureHelper featureHelper = _featureHelperFactory.Invoke(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        // The stage provider is disposed when the method returns, including when the restore
        // throws.
        using var stageProvider = featureHelper.GetStageProvider(cloudTask);

        using IMSGraphProvider graphProvider = _graphFactory.Invoke(Logger, cloudTask.GraphConfig, configuration);

        // The site is looked up by its external source id. The cancellation token comes from the
        // same task object as cloudTask, since the cast does not change the reference.
        var site = await SharePointFeatureHelper.GetSiteAsync(cloudTask.SiteExternalSourceId, graphProvider.GraphClient, featureHelper, task.CancellationSource.Token);

        // Failing here stops the task before any SharePoint context is opened.
        if (site is null)
        {
            throw new SiteNotFoundException();
        }

        // The context targets the site's WebUrl found by Graph. await using disposes it only after
        // RestoreSiteAsync finishes.
        await using SharePointContext sharePointContext = await _createSharePointContextFactory.Invoke(site.WebUrl, Logger, graphProvider.GraphClient, cloudTask.GraphConfig, cloudTask.CancellationSource.Token);

        // The provider gets the feature helper's logger and error handler, not the task's Logger
        // property.
        var sharePointProvider = _sharePointProviderFactory.Invoke(sharePointContext, featureHelper.Logger, graphProvider, featureHelper.ErrorHandler);
        var restoreSite = new SiteRestoreFeature(sharePointContext, sharePointProvider, graphProvider.GraphClient, cloudRestService, featureHelper, configuration, stageProvider);
        await restoreSite.RestoreSiteAsync(cloudTask, ProtectedObjectType.Site);
    }
}
