/*
 * Runs a Teams list restore. It finds the team's SharePoint site through Graph from the TeamId,
 * derives a SharePoint cloud task from the Teams task, and delegates to ListRestoreFeature. The
 * stage provider and the SharePoint context are built from that derived task, not from the
 * original one. Any exception inside the try block is logged as fatal and handed to
 * TaskStateHandler.HandleError together with the task state, instead of being rethrown.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Akka.Streams;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Features.Sharepoint;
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

namespace JalveBex.Core.Office365.Features.Teams.Restore;

/// <summary>
/// The destination resource is keyed by RequestParameterNames.DestinationTeamsList with the label
/// "Destination teams lists"; the other builder options are given null.
/// </summary>
public sealed class TeamsListRestoreTaskMetadata() : FeatureMetadata(
    new FeatureName("TEAMS LIST RESTORE"),
    "teams",
    true,
    customParameters:[
        .. new CustomParameterKeyRequestBuilder()
            .SetDeleted(null)
            .SetDestinationResource(RequestParameterNames.DestinationTeamsList, "Destination teams lists")
            .SetIncludeInRestore(null)
            .SetOverwrite(null)
            .SetPointInTime(null)
            .Build()
    ]);

/// <summary>
/// Binds this task to its metadata and to Office365Service.
/// </summary>
[Feature(typeof(TeamsListRestoreTaskMetadata), typeof(Office365Service))]
public sealed class TeamsListRestoreTask : IFeature, IFeature<ICloudTask>, IAsyncDisposable
{
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    public TeamsListRestoreTask(
        SharePointProvider.Factory sharePointProviderFactory,
        SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
        GraphFactory graphFactory,
        FeatureHelper.Factory featureHelperFactory
    )
    {
        _sharePointProviderFactory = sharePointProviderFactory;
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }

    /// <summary>
    /// Nothing to release here, because providers and the context are disposed inside
    /// ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    public ILogger Logger { get; set; }

    public async Task ExecuteTaskAsync(ICloudTask cloudTask, IPublicCloudRestService restService, Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        // The 'as' cast is not checked here. A non-Teams task only logs the warning below and then
        // fails inside the try block at the TeamId lookup.
        var teamsCloudTask = cloudTask as ITeamsCloudTask;

        if (string.IsNullOrWhiteSpace(teamsCloudTask?.TeamId))
        {
            featureHelper.Logger.WarningWithSource("TeamId is null or empty", nameof(TeamsListRestoreTask), nameof(ExecuteTaskAsync));
        }

        // A missing GraphConfig throws before the try block, so it bypasses the fatal logging and
        // TaskStateHandler.
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

        try
        {
            using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);

            // The site is resolved from the TeamId through Graph. A missing TeamId throws
            // InvalidOperationException, which the catch below handles.
            var teamSite = await TeamsFeatureHelper.GetTeamSite(teamsCloudTask?.TeamId ?? throw new InvalidOperationException("Missing TeamId"), graphProvider, featureHelper, cloudTask.CancellationSource.Token);

            if (teamSite == null)
            {
                throw new SiteNotFoundException();
            }

            var sharePointTask = TeamsFeatureHelper.CreateSharePointCloudTask(teamsCloudTask, featureHelper, teamSite);

            // Checked again because the SharePoint context below uses the derived task's
            // GraphConfig, not the original one.
            ArgumentNullException.ThrowIfNull(sharePointTask.GraphConfig, nameof(sharePointTask.GraphConfig));

            // The stage provider is built from the derived SharePoint task.
            using var stageProvider = featureHelper.GetStageProvider(sharePointTask);

            // The site's WebUrl and the derived task's cancellation token drive the context. The
            // await using declaration disposes it before the Graph provider.
            await using var sharePointContext = await _createSharePointContextFactory(teamSite.WebUrl, Logger, graphProvider.GraphClient, sharePointTask.GraphConfig, sharePointTask.CancellationSource.Token);

            // The SharePoint provider is created inline over the new context and passed straight
            // into the list restore.
            var listRestoreTask = new ListRestoreFeature(
                _sharePointProviderFactory(sharePointContext, featureHelper.Logger, graphProvider, featureHelper.ErrorHandler),
                graphProvider.GraphClient,
                restService,
                stageProvider,
                featureHelper,
                configuration,
                true);

            await listRestoreTask.RestoreListsAsync(sharePointTask);

            // The summary is set only after every list has been restored without an exception.
            featureHelper.SetTaskSummary(teamsCloudTask, false, false);
        }
        catch (Exception e)
        {
            // Logs through the Logger property, not the feature helper's logger.
            Logger.FatalWithSource(e, "has thrown an exception", nameof(TeamsListRestoreTask), nameof(ExecuteTaskAsync));

            // The exception is not rethrown here; what happens to the task next depends on
            // TaskStateHandler.HandleError and the task's state.
            TaskStateHandler.HandleError(e, cloudTask.State);
        }
    }
}
