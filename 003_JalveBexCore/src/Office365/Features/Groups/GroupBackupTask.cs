using Akka.Streams;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using System;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Groups;

/// <summary>
/// Registration details of our group backup task.
/// </summary>
public sealed class GroupBackupTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// Registers the feature under "GROUP BACKUP" with a single option, force full backup.
    /// </summary>
    public GroupBackupTaskMetadata() : base(
        new FeatureName("GROUP BACKUP"),
        "group",
        true,
        customParameters: System.Collections.Immutable.ImmutableArray.ToImmutableArray(
                new JalveBex.Core.Infrastructure.Builders.CustomParameterKeyRequestBuilder()
                    .SetForceFullBackup()
                    .Build()))
    {
    }
}

/// <summary>
/// Group backup task. Archive a group.
/// </summary>
[Feature(typeof(GroupBackupTaskMetadata), typeof(Services.Office365Service))]
internal class GroupBackupTask : IFeature, IFeature<ICloudTask>, IBackupTask
{
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly GroupProvider.Factory _groupFactory;

    public GroupBackupTask(
        FeatureHelper.Factory featureHelperFactory,
        MSGraphProvider.GraphFactory graphFactory,
        GroupProvider.Factory groupFactory)
    {
        _featureHelperFactory = featureHelperFactory;
        _graphFactory = graphFactory;
        _groupFactory = groupFactory;
    }

    /// <summary>
    /// Holds only factories, so there is nothing to release.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    public ILogger Logger { get; set; }

    /// <summary>
    /// Performs group backup.
    /// </summary>
    /// <param name="task">The task with relevant configuration for backup.</param>
    /// <param name="restService">Service for rest client.</param>
    /// <param name="configuration">Configuration for handler and client.</param>
    /// <param name="errorHandler">Handler for various error logging which pertains to the core's state.</param>
    /// <param name="taskProgressSender">Sender for messages pertaining to the overall progress of the current task.</param>
    /// <param name="actorMaterializer">For managing materializing flows.</param>
    public async Task ExecuteTaskAsync(
        ICloudTask task,
        IPublicCloudRestService restService,
        Configuration configuration,
        ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        // The cast throws InvalidCastException when the task is not a group task.
        var cloudTask = (IGroupCloudTask)task;
        // The helper is created before the Graph config check, so a missing config throws without
        // reaching the task summary.
        var featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        // The null check on GraphConfig happens inline, before the Graph provider is constructed.
        using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig ?? throw new ArgumentNullException(nameof(cloudTask.GraphConfig)), configuration);
        // The group provider wraps the Graph provider, and the using declarations dispose the two
        // in reverse order of creation.
        using var groupProvider = _groupFactory(Logger, graphProvider);

        using var backup = new GroupBackupFeature(restService, groupProvider, featureHelper);
        await backup.ExecuteTaskAsync(cloudTask);
        // This is reached only when the backup did not throw. A failed TryAddGroupAsync still
        // arrives here, because the feature just logs the failure. The summary is always set with
        // both flags false.
        featureHelper.SetTaskSummary(cloudTask, false, false);
    }
}
