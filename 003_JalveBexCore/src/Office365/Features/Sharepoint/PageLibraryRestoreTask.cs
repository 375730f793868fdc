/*
 * Restores a SharePoint page library for one cloud task. The metadata class declares the request
 * parameters the feature accepts. The task class is built from factories and does its work per
 * call: it validates the task, creates a stage provider and a Graph provider, and looks up the
 * site. It then opens a SharePoint context on the site's web URL, hands all of these to
 * PageLibraryRestoreFeature, and records the task summary.
 */
using System.Collections.Immutable;
using Akka.Streams;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public sealed class PageLibraryRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// Registers the feature with five custom parameters: deleted, a destination page library,
    /// include in restore, overwrite and point in time. The destination key is the one parameter
    /// the full-site restore metadata does not declare.
    /// </summary>
    public PageLibraryRestoreTaskMetadata() : base(new FeatureName("SHAREPOINT PAGE LIBRARY RESTORE"), "sharepoint",
        true,
        (
            new CustomParameterKeyRequestBuilder()
                .SetDeleted()
                .SetDestinationResource(RequestParameterNames.DestinationSharePointPage, "Destination page library")
                .SetIncludeInRestore()
                .SetOverwrite()
                .SetPointInTime()
                .Build()
        ).ToImmutableArray())
    {
    }
}

[Feature(FeatureType = typeof(PageLibraryRestoreTaskMetadata), ServiceType = typeof(Office365Service))]
public sealed class PageLibraryRestoreTask : IFeature, IFeature<ICloudTask>
{
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    public ILogger Logger { get; set; }

    public PageLibraryRestoreTask(SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory, SharePointProvider.Factory sharePointProviderFactory,
        GraphFactory graphFactory, FeatureHelper.Factory featureHelperFactory)
    {
        _sharePointProviderFactory = sharePointProviderFactory;
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService,
        Configuration configuration,
        ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        // A task that is not an ISharePointCloudTask becomes null under 'as', and the next line
        // rejects it with ArgumentNullException. A missing GraphConfig is rejected the same way,
        // since both the Graph provider and the context factory need it.
        var cloudTask = task as ISharePointCloudTask;
        ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

        var featureHelper = _featureHelperFactory.Invoke(cloudTask.Guid,
            cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        // Both providers are using declarations, so they live until the method returns. They are
        // disposed after the SharePoint context, in reverse order of creation.
        using var stageProvider = featureHelper.GetStageProvider(cloudTask);
        using var graphProvider =
            _graphFactory.Invoke(Logger, cloudTask.GraphConfig, configuration);

        // GetSiteAsync tries up to five times, waiting a minute after each not-found error, and
        // returns null when the attempts run out. Here that null becomes SiteNotFoundException,
        // which this method does not catch.
        var site = await SharePointFeatureHelper.GetSiteAsync(cloudTask.SiteExternalSourceId,
            graphProvider.GraphClient, featureHelper,
            cloudTask.CancellationSource.Token);
        if (site is null)
        {
            throw new SiteNotFoundException();
        }

        await using var sharePointContext =
            await _createSharePointContextFactory.Invoke(site.WebUrl, Logger, graphProvider.GraphClient,
                cloudTask.GraphConfig, cloudTask.CancellationSource.Token);
        var sharePointProvider =
            _sharePointProviderFactory.Invoke(sharePointContext, featureHelper.Logger, graphProvider,
                featureHelper.ErrorHandler);
        var pageRestoreFeature = new PageLibraryRestoreFeature(sharePointContext, sharePointProvider, cloudRestService,
            stageProvider, featureHelper, configuration);

        // The restore must finish before the summary is set, so an exception from it propagates
        // and the summary is never recorded.
        await pageRestoreFeature.RestorePagesAsync(cloudTask);

        featureHelper.SetTaskSummary(cloudTask);
    }

    /// <summary>
    /// Nothing is held between calls, because every disposable is created and released inside
    /// ExecuteTaskAsync, so there is nothing to dispose here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
