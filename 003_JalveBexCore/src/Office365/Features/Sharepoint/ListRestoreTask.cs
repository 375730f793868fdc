/*
 * Runs a SharePoint list restore as a pluggable feature. The metadata class gives the feature its
 * name and category and builds its request parameters: deleted, destination list,
 * include-in-restore, overwrite and point-in-time. The task checks that it received a SharePoint
 * task with a Graph configuration, then creates a feature helper, stage provider and Graph
 * provider. It resolves the source site through Graph and opens a SharePoint context on the site's
 * URL. It then hands these to ListRestoreFeature and records a task summary once the restore
 * returns.
 */
using System.Collections.Immutable;
using Akka.Streams;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

namespace JalveBex.Core.Office365.Features.Sharepoint;

public sealed class ListRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// The builder output is frozen into an immutable array, so the parameter set cannot change
    /// after the metadata is created.
    /// </summary>
    public ListRestoreTaskMetadata() : base(new FeatureName("SHAREPOINT LIST RESTORE"), "sharepoint",
        true, new CustomParameterKeyRequestBuilder()
            .SetDeleted()
            .SetDestinationResource(RequestParameterNames.DestinationSharePointList, "Destination list")
            .SetIncludeInRestore()
            .SetOverwrite()
            .SetPointInTime()
            .Build().ToImmutableArray())
    {
    }
}

[Feature(typeof(ListRestoreTaskMetadata), typeof(Office365Service))]
public sealed class ListRestoreTask : IFeature
{
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    public ListRestoreTask(SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactoryAsync,
        SharePointProvider.Factory sharePointProviderFactory,
        GraphFactory graphFactory,
        FeatureHelper.Factory featureHelperFactory)
    {
        _sharePointProviderFactory = sharePointProviderFactory;
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactoryAsync;
    }

    /// <summary>
    /// Returns an already completed ValueTask; the providers and context are disposed inside
    /// ExecuteTaskAsync instead.
    /// </summary>
    public ValueTask DisposeAsync() => new();

    /// <summary>
    /// Must be assigned before ExecuteTaskAsync runs, because it is passed to both the Graph
    /// factory and the SharePoint context factory.
    /// </summary>
    public ILogger Logger { get; set; } = null!;

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService,
        Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        // Any task that is not a SharePoint task is rejected with ArgumentNullException, even when
        // the argument itself is not null.
        if (task is not ISharePointCloudTask cloudTask) 
            throw new ArgumentNullException(nameof(cloudTask));

        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);

        var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);

        using var stageProvider = featureHelper.GetStageProvider(cloudTask);

        using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);

        // get the site source
        var site = await SharePointFeatureHelper.GetSiteAsync(cloudTask.SiteExternalSourceId, graphProvider.GraphClient,
            featureHelper, task.CancellationSource.Token) ?? throw new SiteNotFoundException();

        // WebUrl is assumed to be set on a found site. The await using block disposes the context
        // only after the restore has finished.
        var sharePointContext = await _createSharePointContextFactory(site.WebUrl!, Logger, graphProvider.GraphClient,
            cloudTask.GraphConfig, task.CancellationSource.Token);
        await using (sharePointContext) 
        {
            var listRestoreFeature = new ListRestoreFeature(_sharePointProviderFactory(sharePointContext, featureHelper.Logger, graphProvider, featureHelper.ErrorHandler), 
                graphProvider.GraphClient, cloudRestService, stageProvider, featureHelper, configuration, false);

            await listRestoreFeature.RestoreListsAsync(cloudTask);

            // Reached only if RestoreListsAsync does not throw. The summary here always reports no
            // warnings and no errors.
            featureHelper.SetTaskSummary(cloudTask, warningsOccured: false, errorsOccured: false);
        }
    }
}
