/*
 * Restores a Microsoft Teams team from backup in a fixed order: first the team itself, then its
 * SharePoint site, then its members, then its channels. If Graph cannot read the team, the task
 * looks in the directory's deleted items. It then either restores the deleted group or builds a
 * new team from stored metadata, polling Graph's asynchronous operation until it settles. Creating
 * a new team overwrites the task's TeamId, so every later step works on the new team. Each restore
 * feature comes from its own factory and shares one Graph provider, REST service and feature
 * helper for the run.
 */
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Teams.Restore;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Group = Microsoft.Graph.Group;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams;

/// <summary>
/// Registers the feature under the key "teams" with the deleted, include-in-restore, overwrite and
/// point-in-time custom parameters; UserRestoreTaskMetadata carries the same parameter set.
/// </summary>
public sealed class TeamsRestoreTaskMetadata() : FeatureMetadata(
    new FeatureName("TEAMS RESTORE"),
    "teams",
    true,
    new CustomParameterKeyRequestBuilder()
        .SetDeleted()
        .SetIncludeInRestore()
        .SetOverwrite()
        .SetPointInTime()
        .Build()
        .ToImmutableArray());

[Feature(typeof(TeamsRestoreTaskMetadata), typeof(Office365Service))]
public sealed class TeamsRestoreTask : IFeature, IAsyncDisposable
{
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;

    /// <summary>
    /// The three restore factories are each invoked once per run with the task guid, the Graph
    /// provider, the REST service and the feature helper.
    /// </summary>
    private readonly TeamsFeature.RestoreFactory<TeamsSharePointRestoreFeature>
        _teamsSharePointFeatureFactory;

    private readonly TeamsFeature.RestoreFactory<TeamsChannelRestoreFeature>
        _teamsChannelFeatureFactory;

    private readonly TeamsFeature.RestoreFactory<TeamsMemberRestoreFeature>
        _teamsMembersFeatureFactory;

    public TeamsRestoreTask(
        TeamsFeature.RestoreFactory<TeamsChannelRestoreFeature> teamsChannelRestoreFeatureFactory,
        TeamsFeature.RestoreFactory<TeamsSharePointRestoreFeature> teamsSharePointFeatureFactory,
        TeamsFeature.RestoreFactory<TeamsMemberRestoreFeature> teamsMembersFeatureFactory,
        MSGraphProvider.GraphFactory graphFactory,
        FeatureHelper.Factory featureHelperFactory)
    {
        _graphFactory = graphFactory;
        _featureHelperFactory = featureHelperFactory;
        _teamsSharePointFeatureFactory = teamsSharePointFeatureFactory;
        _teamsChannelFeatureFactory = teamsChannelRestoreFeatureFactory;
        _teamsMembersFeatureFactory = teamsMembersFeatureFactory;
    }

    /// <summary>
    /// There is nothing to release at instance level; the Graph and stage providers are scoped to
    /// ExecuteTaskAsync and disposed there.
    /// </summary>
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
        // The helper is built first because the logger, stage provider, configuration and task
        // summary used by every later step all come from it.
        var featureHelper = _featureHelperFactory(
            task.Guid,
            task.FeatureId,
            errorHandler,
            taskProgressSender,
            actorMaterializer);
        // A task that is not an ITeamsCloudTask becomes null here, so the next line throws
        // ArgumentNullException rather than an invalid cast.
        var teamsTask = task as ITeamsCloudTask;
        ArgumentNullException.ThrowIfNull(teamsTask);
        ArgumentNullException.ThrowIfNull(teamsTask.TeamId);
        ArgumentNullException.ThrowIfNull(teamsTask.GraphConfig);

        // Declared with using, so the provider is disposed when the method leaves, whether it
        // returns or throws.
        using var graphProvider = _graphFactory(featureHelper.Logger, teamsTask.GraphConfig, configuration);
        TeamsSharePointRestoreFeature teamsSharePointRestoreFeature;

        // CheckIfTeamExistsAsync turns any failure, including a missing team, into false, so an
        // unreadable team always leads into the create-or-restore path.
        var checkIfTeamExists =
            await CheckIfTeamExistsAsync(graphProvider, featureHelper, teamsTask.TeamId, teamsTask.CancellationSource.Token);
        // Runs only when the team was not found; a false result stops the run with
        // InvalidOperationException before any site, member or channel work.
        if (!checkIfTeamExists)
            if (!await TryCreateOrRestoreTeamGroupAsync(teamsTask, restService, featureHelper, graphProvider))
                throw new InvalidOperationException($"Restore team '{teamsTask.TeamId}' failed");

        teamsSharePointRestoreFeature = _teamsSharePointFeatureFactory.Invoke(task.Guid, graphProvider,
            restService, featureHelper);
        // After this point we can restore doc-library folders or sub-folders.
        // Now retrieve a site for further restore logic in other features.
        var site = await TeamsFeatureHelper.GetTeamSite(teamsTask.TeamId, graphProvider,
            featureHelper, teamsTask.CancellationSource.Token);
        // Without a site the run stops here, so members and channels are never restored for that
        // team.
        if (site == null) throw new SiteNotFoundException();
        await teamsSharePointRestoreFeature.RestoreSharePointAsync(teamsTask, configuration, site);

        var teamsMemberRestoreFeature = _teamsMembersFeatureFactory.Invoke(task.Guid, graphProvider,
            restService, featureHelper);
        await teamsMemberRestoreFeature.RestoreMembersAsync(teamsTask, task.CancellationSource.Token);
        // After this point, channels can be restored.
        var teamsChannelRestoreFeature = _teamsChannelFeatureFactory.Invoke(task.Guid, graphProvider,
            restService, featureHelper);
        // The stage provider is used only by the channel restore and is disposed when the method
        // exits.
        using var stageProvider = featureHelper.GetStageProvider(teamsTask);
        await teamsChannelRestoreFeature.RestoreTeamsChannelsAsync(teamsTask, stageProvider,
            taskProgressSender, false, true);

        // Reached only when every step above finished without throwing.
        featureHelper.SetTaskSummary(teamsTask, false, false);
    }

    /// <summary>
    /// Fetches the stored team metadata and hands it to TryRestoreTeamsGroupAsync. Every exception
    /// is rethrown; those that TaskStateHandler.ShouldInterruptTask flags skip the Error log, and
    /// all others are logged first. A false return therefore only comes from the restore itself.
    /// </summary>
    private async Task<bool> TryCreateOrRestoreTeamGroupAsync(ITeamsCloudTask cloudTask,
        IPublicCloudRestService restService, FeatureHelper featureHelper, IMSGraphProvider graphProvider)
    {
        try
        {
            // A null TeamGuid throws InvalidOperationException; it is caught below, logged and
            // rethrown.
            var metadata =
                await restService.GetTeamMetadataAsync(cloudTask.TeamGuid ?? throw new InvalidOperationException("Missing team guid"), cloudTask.CancellationSource.Token);
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            return await TryRestoreTeamsGroupAsync(cloudTask, graphProvider, featureHelper, metadata,
                    cloudTask.CancellationSource.Token);
        }
        catch (Exception e)
        {
            if (TaskStateHandler.ShouldInterruptTask(e)) {
                throw;
            }
            
            featureHelper.Logger.Error(e, "{FeatureName} --- {MethodName} has thrown an exception",
                nameof(TeamsRestoreTask), nameof(TryCreateOrRestoreTeamGroupAsync));
            throw;
        }
    }

    /// <summary>
    /// Returns true only when Graph returns a team for the id. Any exception is logged at Debug and
    /// yields false, and a null token falls back to CancellationToken.None.
    /// </summary>
    private static async Task<bool> CheckIfTeamExistsAsync(IMSGraphProvider graphProvider,
        FeatureHelper featureHelper, string id, CancellationToken? token)
    {
        try
        {
            var team = await graphProvider.GraphClient.Teams[id].Request()
                .GetAsync(token ?? CancellationToken.None);
            return team != null;
        }
        catch (Exception e)
        {
            featureHelper.Logger.Debug(e, "{FeatureName} --- {MethodName} has thrown an exception",
                nameof(TeamsRestoreTask), nameof(CheckIfTeamExistsAsync));
            return false;
        }
    }

    /// <summary>
    /// Chooses between undeleting the team's group and creating a brand-new team. The local
    /// functions share cloudTask, graphProvider, featureHelper and token from this scope.
    /// </summary>
    private async Task<bool> TryRestoreTeamsGroupAsync(ITeamsCloudTask cloudTask, IMSGraphProvider graphProvider,
        FeatureHelper featureHelper, TeamMetadata metadata,
        CancellationToken? token = null)
    {
        async Task<bool> CreateNewTeamAsync()
        {
            // Only the first stored owner is used. With no owners, the ArgumentNullException rises
            // to TryCreateOrRestoreTeamGroupAsync, which logs and rethrows it.
            string owner = metadata.Owners?.FirstOrDefault() ?? throw new ArgumentNullException(nameof(owner));

            var team = new Team
            {
                DisplayName = metadata.DisplayName,
                Description = metadata.Description,
                AdditionalData = new Dictionary<string, object>
                {
                    { "template@odata.bind", "https://graph.microsoft.com/v1.0/teamsTemplates('standard')" }
                },
                Members = new TeamMembersCollectionPage
                {
                    new AadUserConversationMember
                    {
                        Roles = new List<string> { "owner" },
                        AdditionalData = new Dictionary<string, object>
                        {
                            {
                                "user@odata.bind",
                                $"https://graph.microsoft.com/v1.0/users('{owner}')"
                            }
                        }
                    }
                }
            };

            // AddResponseAsync keeps the raw response, so the Location header can be read; the
            // team and operation ids are parsed from it below.
            var response =
                await graphProvider.GraphClient.Teams.Request()
                    .AddResponseAsync(team);

            var teamId = GetTeamIdFromHeaders(response.HttpHeaders);
            var operationId = GetOperationIdFromHeaders(response.HttpHeaders);

            // A missing or too-short Location header gives false, which the caller turns into
            // InvalidOperationException.
            if (teamId == null || operationId == null)
            {
                return false;
            }

            // The rest of the restore (site, members, channels) goes on in the new team.
            cloudTask.TeamId = teamId;
            return await CheckAsyncTeamsOperationCreatedAsync(teamId, operationId);
        }

        // Polls the team-creation operation until it succeeds, fails or the try budget runs out.
        async Task<bool> CheckAsyncTeamsOperationCreatedAsync([NotNull] string teamId,
            [NotNull] string operationId)
        {
            ArgumentNullException.ThrowIfNull(teamId);
            ArgumentNullException.ThrowIfNull(operationId);
            // With 30 seconds between 40 tries, polling waits about 20 minutes plus request time
            // before giving up with false.
            var sleepTime = TimeSpan.FromSeconds(30);

            const int maxLoopsTries = 40;
            var tryCount = 0;
            while (tryCount < maxLoopsTries)
            {
                var res =
                    await graphProvider.GraphClient.Teams[teamId].Operations[operationId].Request().GetAsync();

                // Any status other than the three handled here falls through to another wait.
                switch (res.Status)
                {
                    case TeamsAsyncOperationStatus.Succeeded:
                        // Logs through the task's Logger property, not featureHelper.Logger; the
                        // null-forgiving operator relies on that property having been set.
                        Logger!.Debug("Team '{TeamId}' has been created!", teamId);
                        return true;
                    case TeamsAsyncOperationStatus.Failed:
                    case TeamsAsyncOperationStatus.Invalid:
                        // Failed and Invalid abort the whole restore with Graph's error message
                        // and code.
                        throw new InvalidOperationException($"Failed to create team: {res.Error.Message} ({res.Error.Code})");
                }

                Logger!.Debug("Waiting for team '{TeamId}", teamId);

                await Task.Delay(sleepTime);

                tryCount++;
            }

            return false;
        }

        // Looks up the current TeamId among deleted directory objects. Any exception yields null,
        // and so does a deleted object that is not a Group, because of the as cast.
        async Task<Group?> CheckIfTeamGroupDeletedAsync()
        {
            try
            {
                return await graphProvider.GraphClient.Directory.DeletedItems[cloudTask.TeamId].Request()
                    .GetAsync(token ?? CancellationToken.None) as Group;
            }
            catch (Exception e)
            {
                featureHelper.Logger.Debug(e, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(TeamsRestoreTask), nameof(TryRestoreTeamsGroupAsync));
                return null;
            }
        }

        async Task<bool> TryDeletedTeamGroupAsync()
        {
            try
            {
                // Waits the configured RetryTime before posting the restore request.
                await Task.Delay(featureHelper.Configuration.RetryTime);
                var response = await graphProvider.GraphClient.Directory.DeletedItems[cloudTask.TeamId].Restore()
                    .Request()
                    .PostAsync(token ?? CancellationToken.None);
                // A non-null response counts as success; any exception is logged at Debug and
                // yields false.
                return response != null;
            }
            catch (Exception e)
            {
                featureHelper.Logger.Debug(e, "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(TeamsRestoreTask), "TryRestoreTeamGroupAsync");
                return false;
            }
        }

        bool result;
        // A deleted group is restored in place and keeps its id; otherwise a new team is created.
        if (await CheckIfTeamGroupDeletedAsync() is not null)
        {
            featureHelper.Logger.Information("{FileType} '{Id}', Team is deleted. Restoring ...",
                ProtectedObjectType.Team, cloudTask.TeamId);
            result = await TryDeletedTeamGroupAsync();
        }
        else
        {
            featureHelper.Logger.Information("{FileType} '{Id}', Team not found. Creating ...",
                ProtectedObjectType.Team, cloudTask.TeamId);
            result = await CreateNewTeamAsync();
        }

        // Success is logged at Debug; the result goes back to TryCreateOrRestoreTeamGroupAsync
        // unchanged.
        if (result)
            featureHelper.Logger.Debug("'{FileType}' '{TeamId}', action '{Action}', status '{Status}'",
                ProtectedObjectType.Channel, cloudTask.TeamId, Office365ChangeType.Restore, "completed");
        return result;
    }

    /// <summary>
    /// Splits the Location header on ', /, ( and ) and drops empty parts. For
    /// /teams('t1')/operations('o1') that gives teams, t1, operations, o1, so index 1 is t1. If the
    /// header is absent or has fewer than two parts, the result is null.
    /// </summary>
    internal static string? GetTeamIdFromHeaders(HttpResponseHeaders headers)
    {
        var value = headers.Location?.ToString().Split(@"'/()".ToCharArray(),
            StringSplitOptions.RemoveEmptyEntries);
        return value is { Length: > 1 } ? value[1] : null;
    }

    /// <summary>
    /// Same split as GetTeamIdFromHeaders, but it takes index 3. The example there gives o1, and
    /// fewer than four parts gives null.
    /// </summary>
    internal static string? GetOperationIdFromHeaders(HttpResponseHeaders headers)
    {
        var value = headers.Location?.ToString().Split(@"'/()".ToCharArray(),
            StringSplitOptions.RemoveEmptyEntries);
        return value is { Length: > 3 } ? value[3] : null;
    }
}
