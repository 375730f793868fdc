/*
 * Registers the teams members restore as a feature and runs it. The metadata class declares the
 * feature name, the "teams" category and the request parameter keys. For each run, the task class
 * builds a feature helper and a Graph provider, then hands the work to
 * TeamsMemberRestoreFeature.RestoreMembersAsync. Exceptions raised inside the try block are logged
 * as fatal and mark the task FAILED instead of propagating.
 */
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Serilog;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using static JalveBex.Core.Office365.Infrastructure.SharePointContext;
using JalveBex.Core.Office365.Providers.SharePointProvider;

namespace JalveBex.Core.Office365.Features.Teams.Restore
{
    public sealed class TeamsMemberRestoreTaskMetadata : FeatureMetadata
    {
        /// <summary>
        /// The parameter keys built here are the ones this feature declares: deleted,
        /// include-in-restore, overwrite and point-in-time.
        /// </summary>
        public TeamsMemberRestoreTaskMetadata() : base(new FeatureName("TEAMS MEMBERS RESTORE"), "teams", true, new CustomParameterKeyRequestBuilder().SetDeleted().SetIncludeInRestore().SetOverwrite().SetPointInTime().Build().ToImmutableArray())
        {
        }
    }

    /// <summary>
    /// Links the task class to its metadata and to Office365Service.
    /// </summary>
    [Feature(typeof(TeamsMemberRestoreTaskMetadata), typeof(Office365Service))]
    public sealed class TeamsMemberRestoreTask : IFeature
    {
        private readonly FeatureHelper.Factory _featureHelperFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        /// <summary>
        /// Factory delegate that builds a fresh TeamsMemberRestoreFeature for each run from the
        /// task guid, Graph provider, rest service and helper.
        /// </summary>
        private readonly TeamsFeature.RestoreFactory<TeamsMemberRestoreFeature> _teamsMemberRestoreFeature;

        public TeamsMemberRestoreTask(TeamsFeature.RestoreFactory<TeamsMemberRestoreFeature> teamsMemberRestoreFeature, MSGraphProvider.GraphFactory graphFactory, FeatureHelper.Factory featureHelperFactory)
        {
            _graphFactory = graphFactory;
            _featureHelperFactory = featureHelperFactory;
            _teamsMemberRestoreFeature = teamsMemberRestoreFeature;
        }

        /// <summary>
        /// Holds nothing to release; the per-run Graph provider is disposed inside
        /// ExecuteTaskAsync.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        public ILogger Logger { get; set; } = null!;

        public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService? restService, Configuration? configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer? actorMaterializer)
        {
            // The materializer is passed on as-is, even when it is null.
            var featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSender, actorMaterializer!);
            var cloudTask = task as ITeamsCloudTask;
            // A task that is not an ITeamsCloudTask throws here, outside the try, so the exception
            // reaches the caller and State is not set to FAILED.
            ArgumentNullException.ThrowIfNull(cloudTask);

            try
            {
                ArgumentNullException.ThrowIfNull(cloudTask);
                ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);

                // The provider is disposed when the try block exits, whether the restore completed
                // or threw.
                using var graphProvider = _graphFactory.Invoke(featureHelper.Logger, cloudTask.GraphConfig, configuration!, null);

                await _teamsMemberRestoreFeature(task.Guid, graphProvider, restService!, featureHelper).RestoreMembersAsync(cloudTask, cloudTask.CancellationSource.Token);
                // Reached only when RestoreMembersAsync returns normally; a thrown exception skips
                // the summary.
                featureHelper.SetTaskSummary(cloudTask, false);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller learns of the failure only through
                // State.
                cloudTask.State.StateType = TaskStateType.FAILED;
                featureHelper.Logger.FatalWithSource(ex, "has thrown an exception", nameof(TeamsMemberRestoreTask), nameof(ExecuteTaskAsync));
            }
        }
    }
}
