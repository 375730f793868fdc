/*
 * Runs the restore of Teams channels as a feature task registered for the Office 365 service, with
 * its request parameters declared by the metadata class. ExecuteTaskAsync builds a feature helper
 * for the task, requires a Teams cloud task with a Graph configuration, and opens a stage provider
 * and a Graph provider for the length of the run. It then hands the work to the channel restore
 * feature created from the injected factory, and records the task summary once the restore
 * returns. Any exception is logged with the feature and method names and rethrown to the caller.
 */
using Akka.Streams;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using System.Collections.Immutable;

namespace JalveBex.Core.Office365.Features.Teams.Restore;

public sealed class TeamsChannelRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// The builder chain declares which request parameters the feature accepts: deleted items, the
    /// destination channel, include-in-restore, overwrite and point in time.
    /// </summary>
    public TeamsChannelRestoreTaskMetadata() : base(new FeatureName("TEAMS CHANNEL RESTORE"), "teams", true,
        new CustomParameterKeyRequestBuilder()
            .SetDeleted()
            .SetDestinationResource(RequestParameterNames.DestinationTeamsChannel, "Destination teams channel")
            .SetIncludeInRestore().SetOverwrite().SetPointInTime().Build()
            .ToImmutableArray()
    )
    {
    }
}

/// <summary>
/// The attribute binds this task to its metadata type and to Office365Service.
/// </summary>
[Feature(typeof(TeamsChannelRestoreTaskMetadata), typeof(Office365Service))]
public sealed class TeamsChannelRestoreTask : IFeature
{
    private FeatureHelper.Factory _featureHelperFactory;

    private GraphFactory _graphFactory;
    private readonly TeamsFeature.RestoreFactory<TeamsChannelRestoreFeature> _teamsChannelRestoreFeature;

    public TeamsChannelRestoreTask(TeamsFeature.RestoreFactory<TeamsChannelRestoreFeature> channelRestoreFeature,
        GraphFactory graphFactory, FeatureHelper.Factory featureHelperFactory)
    {
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _teamsChannelRestoreFeature = channelRestoreFeature;
    }

    /// <summary>
    /// Nothing here needs asynchronous disposal, because the providers are created and disposed
    /// inside each ExecuteTaskAsync call.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    public ILogger Logger { get; set; }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService restService,
        JalveBex.Core.DTO.Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        var featureHelper =
            _featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        // The as-cast gives null for any task that is not a Teams task, and the ThrowIfNull below
        // then raises it inside the try, so it is logged.
        var cloudTask = task as ITeamsCloudTask;

        try
        {
            ArgumentNullException.ThrowIfNull(cloudTask);
            ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);

            // Both using blocks dispose their provider when the restore ends or throws, the Graph
            // provider first.
            using (IStageProvider stageProvider = featureHelper.GetStageProvider(cloudTask))

            using (var graphProvider = _graphFactory(featureHelper.Logger, cloudTask.GraphConfig, configuration))
            {
                await _teamsChannelRestoreFeature(task.Guid, graphProvider, restService, featureHelper)
                    .RestoreTeamsChannelsAsync(cloudTask, stageProvider, taskProgressSender);

                // The summary is set only when the restore finished without throwing.
                featureHelper.SetTaskSummary(cloudTask);
            }
        }
        catch (Exception e)
        {
            featureHelper.Logger.Error(e, "{FeatureName} --- {MethodName} has thrown an exception",
                nameof(TeamsChannelRestoreTask), nameof(ExecuteTaskAsync));
            // The bare throw keeps the original stack trace, so the caller sees the task as
            // failed.
            throw;
        }
    }
}
