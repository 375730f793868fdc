/*
 * Runs a Teams channel document-library restore by adapting the Teams task to the SharePoint
 * document-library restore. ExecuteTaskAsync resolves the team site URL, opens a SharePoint
 * context and provider over a Graph provider, and looks up the site. It then derives a SharePoint
 * cloud task, prefixes its restore path with "Documents" and hands it to
 * DocumentLibraryRestoreFeature in team-channel mode. A FailTaskException, whether thrown directly
 * or as the inner exception of an AggregateException, is recorded on the error handler and
 * rethrown; any other exception is only logged and rethrown. Two static helpers read channel facts
 * from a protected object's path.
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
/// Declares the feature name and the "teams" group. The destination resource is keyed by
/// RequestParameterNames.DestinationTeamsTabs with the label "Destination document library", and
/// the other builder options are given null.
/// </summary>
public sealed class TeamsDocumentLibraryRestoreTaskMetadata() : FeatureMetadata(
    new FeatureName("TEAMS DOCUMENT LIBRARY RESTORE"),
    "teams",
    true,
    customParameters:[
        .. new CustomParameterKeyRequestBuilder()
            .SetDeleted(null)
            .SetDestinationResource(RequestParameterNames.DestinationTeamsTabs, "Destination document library")
            .SetIncludeInRestore(null)
            .SetOverwrite(null)
            .SetPointInTime(null)
            .Build()
    ]);

/// <summary>
/// Binds this task to its metadata and to Office365Service.
/// </summary>
[Feature(typeof(TeamsDocumentLibraryRestoreTaskMetadata), typeof(Office365Service))]
public sealed class TeamsDocumentLibraryRestoreTask : IFeature, IFeature<ICloudTask>, IAsyncDisposable
{
    /// <summary>
    /// Injected factories and the upload handler; each run builds its own providers from them, so
    /// the task keeps no per-run state.
    /// </summary>
    private readonly SharePointProvider.Factory _sharePointProviderFactory;
    private readonly GraphFactory _graphFactory;
    private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly DocumentLibraryFeatureHelper.Factory _documentLibraryFeatureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;

    public TeamsDocumentLibraryRestoreTask(
        SharePointProvider.Factory sharePointProviderFactory,
        GraphFactory graphFactory,
        OneDriveUploadSessionHandler uploadSessionHandler,
        FeatureHelper.Factory featureHelperFactory,
        DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory,
        SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory
    )
    {
        _sharePointProviderFactory = sharePointProviderFactory;
        _graphFactory = graphFactory;
        _uploadSessionHandler = uploadSessionHandler;
        _featureHelperFactory = featureHelperFactory;
        _documentLibraryFeatureHelperFactory = documentLibraryFeatureHelperFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }

    /// <summary>
    /// Nothing to release here, because every provider and context is created and disposed inside
    /// ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Set from outside. It is passed to the Graph factory and the SharePoint context, while the
    /// feature helper's own logger is used for warnings and errors.
    /// </summary>
    public ILogger Logger { get; set; }

    /// <summary>
    /// Notes : This task is creating team channel document library files.
    /// </summary>
    public async Task ExecuteTaskAsync(ICloudTask cloudTask, IPublicCloudRestService restService, Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer)
    {
        // The helper is created first so that the warning and the error handling below can use it.
        var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        var teamsCloudTask = cloudTask as ITeamsCloudTask;

        // A task that is not an ITeamsCloudTask fails here, before the try block, so it is not
        // recorded on the error handler.
        ArgumentNullException.ThrowIfNull(teamsCloudTask, nameof(teamsCloudTask));
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

        // A missing TeamId only produces a warning; the restore still continues.
        if (string.IsNullOrWhiteSpace(teamsCloudTask.TeamId))
        {
            featureHelper.Logger.WarningWithSource("TeamId is null or empty", nameof(TeamsDocumentLibraryRestoreTask), nameof(ExecuteTaskAsync));
        }

        try
        {
            // The using declarations release, in reverse order, the SharePoint context, then the
            // Graph provider, then the stage provider, even when the restore throws.
            using var stageProvider = featureHelper.GetStageProvider(teamsCloudTask);
            using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);

            // The site URL comes from the task through TeamsFeatureHelper, not from a Graph lookup
            // by TeamId.
            var teamSiteUrl = await TeamsFeatureHelper.GetTeamSiteUrlForRestoreFiles(cloudTask, restService);

            await using var sharePointContext = await _createSharePointContextFactory(teamSiteUrl, Logger, graphProvider.GraphClient, cloudTask.GraphConfig, cloudTask.CancellationSource.Token);
            var sharePointProvider = _sharePointProviderFactory(sharePointContext, featureHelper.Logger, graphProvider, featureHelper.ErrorHandler);

            var teamSite = await sharePointProvider.GetSiteByUrlAsync(teamSiteUrl, cloudTask.CancellationSource.Token);

            // A missing site raises SiteNotFoundException, which reaches the general catch and is
            // logged and rethrown.
            if (teamSite == null)
            {
                throw new SiteNotFoundException();
            }

            var sharePointTask = TeamsFeatureHelper.CreateSharePointCloudTask(teamsCloudTask, featureHelper, teamSite);

            // This helper is keyed by the derived SharePoint task's Guid and FeatureId but shares
            // the Teams task's error handler, so errors from the inner restore land in the same
            // place.
            var sharePointHelper = _documentLibraryFeatureHelperFactory(sharePointTask.Guid, sharePointTask.FeatureId, featureHelper.ErrorHandler, taskProgressSender, actorMaterializer);
            var sharePointRestoreTask = new DocumentLibraryRestoreFeature(
                graphProvider.GraphClient,
                sharePointProvider,
                restService,
                stageProvider,
                _uploadSessionHandler,
                featureHelper,
                sharePointHelper,
                withTeamChannel: true);

            // A path of "General/Reports" becomes "Documents/General/Reports"; a null path stays
            // null.
            sharePointTask.Options.Path = cloudTask.Options.Path == null ? null : string.Join('/', "Documents", cloudTask.Options.Path);

            await sharePointRestoreTask.RestoreDocumentLibrariesAsync(sharePointTask, null);

            // The summary is set only after the library restore returns without throwing.
            featureHelper.SetTaskSummary(teamsCloudTask, false, false);
        }
        catch (AggregateException ex) when (ex.InnerException is FailTaskException failTaskException)
        {
            featureHelper.ErrorHandler.SetError(cloudTask.Guid, failTaskException);

            throw failTaskException;
        }
        catch (FailTaskException e)
        {
            featureHelper.ErrorHandler.SetError(cloudTask.Guid, e);

            throw;
        }
        catch (Exception e)
        {
            featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", nameof(TeamsDocumentLibraryRestoreTask), nameof(ExecuteTaskAsync));

            throw;
        }
    }

    /// <summary>
    /// True when the path starts with the "/office365/teams/teamsChannel/" prefix.
    /// </summary>
    private static bool IsPrivateChannel(ProtectedObjectDetails pod)
    {
        return pod.Path.StartsWith("/office365/teams/teamsChannel/");
    }

    /// <summary>
    /// The path is split on '/', and its leading slash yields an empty first item. When the flag is
    /// true, the segment at index 4 is returned, so "/office365/teams/teamsChannel/General" gives
    /// "General". Otherwise the segment at index 5 is used. A null path, a path that is too short,
    /// or any exception gives an empty string.
    /// </summary>
    private static string GetChannelName(ProtectedObjectDetails pod, bool isPrivateChannel)
    {
        try
        {
            if (isPrivateChannel)
            {
                var splits = pod.Path?.Split("/");

                return splits is { Length: >= 5 } ? splits[4] : string.Empty;
            }
            else
            {
                var privateSplits = pod.Path?.Split("/");

                return privateSplits is { Length: >= 6 } ? privateSplits[5] : string.Empty;
            }
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
