/*
 * Restores the SharePoint page library behind a team. Each run builds a feature helper and a Graph
 * provider, then looks up the team's site. From that site it derives a SharePoint cloud task,
 * opens a SharePoint context for the site URL and runs PageLibraryRestoreFeature.RestorePagesAsync
 * with a stage provider. The context is disposed asynchronously in a finally block whether or not
 * the restore succeeds. Exceptions raised inside the outer try are logged and mapped onto the task
 * state by TaskStateHandler rather than rethrown.
 */
using Akka.Streams;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using static JalveBex.Core.Office365.Infrastructure.SharePointContext;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams.Restore
{


    public sealed class TeamsPageLibraryRestoreTaskMetadata : FeatureMetadata
    {
        public TeamsPageLibraryRestoreTaskMetadata() : base(new FeatureName("TEAMS PAGE LIBRARY RESTORE"), "teams", true, new CustomParameterKeyRequestBuilder().SetDeleted().SetIncludeInRestore().SetOverwrite().SetPointInTime().Build().ToImmutableArray())
        {
        }
    }

    [Feature(typeof(TeamsPageLibraryRestoreTaskMetadata), typeof(Office365Service))]
    public sealed class TeamsPageLibraryRestoreTask : IFeature, IFeature<ICloudTask>
    {
        private readonly SharePointProvider.Factory _sharePointProviderFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;
        /// <summary>
        /// Async factory for the SharePoint context; this class disposes every context it creates.
        /// </summary>
        private readonly CreateSharePointContextFactoryAsync _createSharePointContextFactory;

        public TeamsPageLibraryRestoreTask(SharePointProvider.Factory sharePointProviderFactory, CreateSharePointContextFactoryAsync createSharePointContextFactory, MSGraphProvider.GraphFactory graphFactory,
            FeatureHelper.Factory featureHelperFactory)
        {
            _sharePointProviderFactory = sharePointProviderFactory;
            _graphFactory = graphFactory;
            _featureHelperFactory = featureHelperFactory;
            _createSharePointContextFactory = createSharePointContextFactory;
        }

        public async Task ExecuteTaskAsync(ICloudTask cloudTask, IPublicCloudRestService? restService, Configuration? configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer? actorMaterializer)
        {
            // The helper is built before the cast, so the warning below can be logged even for a
            // task of another type.
            var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer!);
            var teamsCloudTask = cloudTask as ITeamsCloudTask;

            // A missing TeamId only logs a warning. If the cast failed, teamsCloudTask is null,
            // which also leads here through ?., and the run then fails at the null check inside
            // the try, where the failure is recorded on the task state.
            if (string.IsNullOrWhiteSpace(teamsCloudTask?.TeamId))
            {
                featureHelper.Logger.WarningWithSource("TeamId is null or empty", nameof(TeamsPageLibraryRestoreTask), nameof(ExecuteTaskAsync));
            }

            try
            {
                ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
                ArgumentNullException.ThrowIfNull(teamsCloudTask);

                // Uses this class's Logger property, not featureHelper.Logger.
                using var graphProvider = _graphFactory.Invoke(Logger, cloudTask.GraphConfig, configuration!, null);

                // The site is looked up by TeamId. A null result throws SiteNotFoundException,
                // which the outer catch records on the task state.
                var teamSite = await TeamsFeatureHelper.GetTeamSite(teamsCloudTask.TeamId, graphProvider, featureHelper, cloudTask.CancellationSource.Token);

                if (teamSite is null)
                {
                    throw new SiteNotFoundException();
                }

                // The derived task's GraphConfig and CancellationSource, not the teams task's,
                // drive the context creation below.
                var sharepointTask = TeamsFeatureHelper.CreateSharePointCloudTask(teamsCloudTask, featureHelper, teamSite);

                ArgumentNullException.ThrowIfNull(sharepointTask.GraphConfig);

                // The context is created before the inner try, so if creation throws there is
                // nothing to dispose and the outer catch handles the error.
                var sharePointContext = await _createSharePointContextFactory(teamSite.WebUrl, Logger, graphProvider.GraphClient, sharepointTask.GraphConfig, sharepointTask.CancellationSource.Token);

                try
                {
                    var sharePointProvider = _sharePointProviderFactory(sharePointContext, featureHelper.Logger, graphProvider, featureHelper.ErrorHandler);
                    // The stage provider is disposed when the inner try ends, before the finally
                    // disposes the context.
                    using var stageProvider = featureHelper.GetStageProvider(sharepointTask);
                    var pageLibraryRestoreFeature = new PageLibraryRestoreFeature(sharePointContext, sharePointProvider, restService!, stageProvider, featureHelper, configuration!, true);

                    await pageLibraryRestoreFeature.RestorePagesAsync(sharepointTask!);

                    // The summary is written against the teams task, not the derived SharePoint
                    // task.
                    featureHelper.SetTaskSummary(teamsCloudTask, false, false);
                }
                finally
                {
                    // Guards the asynchronous disposal so that a null context is skipped.
                    if (sharePointContext != null)
                    {
                        await sharePointContext.DisposeAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.FatalWithSource(ex, "has thrown an exception", nameof(TeamsPageLibraryRestoreTask), nameof(ExecuteTaskAsync));
                // The exception is not rethrown; TaskStateHandler sets the task state from it.
                TaskStateHandler.HandleError(ex, cloudTask.State);
            }
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        public ILogger Logger { get; set; } = null!;
    }
}
