/*
 * Restores one user's Teams chats. It checks that the task is a user task with a Graph config and
 * builds a Graph provider and a stage provider. It then passes both, with the task's cancellation
 * token, to the chats restore feature and records a task summary once the restore returns.
 */
using Akka.Streams;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Features.Teams.Restore;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams;

/// <summary>
/// Uses the key "userChats", as the chats backup metadata does, with the same restore parameters as
/// the team restore.
/// </summary>
public sealed class UserRestoreTaskMetadata() : FeatureMetadata(
    new FeatureName("USER CHATS RESTORE"),
    "userChats",
    true,
    new CustomParameterKeyRequestBuilder()
        .SetDeleted()
        .SetIncludeInRestore()
        .SetOverwrite()
        .SetPointInTime()
        .Build()
        .ToImmutableArray());

[Feature(typeof(UserRestoreTaskMetadata), typeof(Office365Service))]
public sealed class UserChatsRestoreTask : IFeature, IFeature<ICloudTask>, IAsyncDisposable
{
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly TeamsFeature.RestoreFactory<TeamsUserChatsRestoreFeature> _teamsUserChatsRestoreFeatureFactory;

    public UserChatsRestoreTask(
        TeamsFeature.RestoreFactory<TeamsUserChatsRestoreFeature> teamsUserChatsRestoreFeatureFactory,
        MSGraphProvider.GraphFactory graphFactory,
        FeatureHelper.Factory featureHelperFactory)
    {
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _teamsUserChatsRestoreFeatureFactory = teamsUserChatsRestoreFeatureFactory;
    }

    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    public ILogger? Logger { get; set; }

    public async Task ExecuteTaskAsync(ICloudTask task,
        IPublicCloudRestService restService,
        Configuration configuration,
        ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        var featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSender,
            actorMaterializer);
        // Wrong task types throw ArgumentNullException; nothing is caught in this method, so every
        // failure reaches the caller.
        if (task is not IUserCloudTask cloudTask)
            throw new ArgumentNullException(nameof(cloudTask));

        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);

        // This provider is built with featureHelper.Logger, not the task's Logger property.
        var graphProvider =
            _graphFactory(featureHelper.Logger, cloudTask.GraphConfig, configuration);

        // Disposed when the method exits, after the chat restore has finished.
        using var stageProvider = featureHelper.GetStageProvider(cloudTask);

        var teamsUserChatsRestoreFeature =
            _teamsUserChatsRestoreFeatureFactory(task.Guid, graphProvider, restService, featureHelper);
        await teamsUserChatsRestoreFeature.RestoreMessageAsync(cloudTask, stageProvider,
            cloudTask.CancellationSource.Token);

        // Reached only when the message restore finished without throwing.
        featureHelper.SetTaskSummary(cloudTask, false, false);
    }
    
}
