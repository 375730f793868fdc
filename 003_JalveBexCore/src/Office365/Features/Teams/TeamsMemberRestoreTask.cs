/*
 * Runs the Teams member restore as a pluggable feature. The Feature attribute ties the task to its
 * metadata and to the Office 365 service. ExecuteTaskAsync gets a per-task helper, casts the task
 * to Teams details, builds a Graph provider, hands both to the injected member-restore factory and
 * then writes the task summary. Any exception marks the task FAILED and is logged, not rethrown.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.Features.Teams.Restore;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Office365.TaskDetails;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams;

public sealed class TeamsMemberRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// Passes the same base arguments as the installed app restore metadata, under its own feature
    /// name.
    /// </summary>
    public TeamsMemberRestoreTaskMetadata()
        : base(new FeatureName("TEAMS MEMBERS RESTORE"), ServiceType.TEAMS, true,
            new CustomParameterKeyRequestBuilder()
                .SetDeleted(null)
                .SetIncludeInRestore(null)
                .SetOverwrite(null)
                .SetPointInTime(null)
                .Build()
                .ToImmutableArray())
    {
    }
}

[Feature(typeof(TeamsMemberRestoreTaskMetadata), typeof(Office365Service))]
public sealed class TeamsMemberRestoreTask : IFeature<IOffice365TaskDetails>
{
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly TeamsFeature.RestoreFactory<TeamsMemberRestoreFeature> _teamsMemberRestoreFeature;

    public async ValueTask DisposeAsync()
    {
    }

    public TeamsMemberRestoreTask(
        TeamsFeature.RestoreFactory<TeamsMemberRestoreFeature> teamsMemberRestoreFeature,
        MSGraphProvider.GraphFactory graphFactory,
        FeatureHelper.Factory featureHelperFactory)
    {
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _teamsMemberRestoreFeature = teamsMemberRestoreFeature;
    }

    public Serilog.ILogger Logger { get; set; } = default!;

    public async Task ExecuteTaskAsync(IOffice365TaskDetails task, IPublicSelridorRestService restService, Configuration configuration)
    {
        // The helper is created before the try block so that the catch handler can always log
        // through it.
        var featureHelper = _featureHelperFactory.Invoke(task.Guid, task.FeatureId);

        var taskDetails = task as ITeamsTaskDetails;

        try
        {
            // A task that is not ITeamsTaskDetails ends up here and is reported by the catch
            // below, not by the caller.
            if (taskDetails == null)
                throw new ArgumentNullException(nameof(taskDetails));

            // The provider is disposed when control leaves the try block, after the restore and
            // the summary are done.
            using var graphProvider = _graphFactory.Invoke(featureHelper.Logger, taskDetails.GraphConfig, configuration);

            await _teamsMemberRestoreFeature(task.Guid, graphProvider, restService, featureHelper).RestoreMembersAsync(taskDetails, taskDetails.CancellationSource.Token
                );

            await featureHelper.SetTaskSummaryAsync(taskDetails);
        }
        catch (Exception e)
        {
            // This is null when the cast failed, so there is no state to mark.
            if (taskDetails != null)
                taskDetails.State.StateType = TaskStateType.FAILED;
            featureHelper.Logger.FatalWithSource(e, "has thrown an exception", "TeamsMemberRestoreTask", "ExecuteTaskAsync");
        }
    }
}
