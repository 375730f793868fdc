/*
 * Runs one Teams backup task from start to end. It checks the task and its Graph config, builds
 * the Graph provider, reads a team owner's mail to build the EWS provider, and restores the root
 * and files containers. It then runs three backups at once: group details, channels and
 * SharePoint. All three share the same Graph provider, stage provider and feature helper. Once all
 * three finish, the task summary is set.
 */
#region

using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Features.Teams.Backup;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using static JalveBex.Core.Infrastructure.Feature.IBackupTask;
using static JalveBex.Core.Office365.Providers.EWSProvider;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using static JalveBex.Core.Office365.Features.BackupFeatureBase;
using ILogger = Serilog.ILogger;
using Group = Microsoft.Graph.Group;
using User = Microsoft.Graph.User;

#endregion

namespace JalveBex.Core.Office365.Features.Teams;

[Feature(typeof(TeamsBackupFeatureMetadata), typeof(Office365Service))]
public class TeamsBackupTask(FeatureHelper.Factory featureHelperFactory,
    GraphFactory graphFactory,
    EWSProvider.Factory ewsProviderFactory,
    BackupFactory<TeamsCoreBackupFeature> teamsCoreBackupFactory,
    BackupFactory<TeamsChannelBackupFeature> teamsChannelBackupFactory,
    BackupFactory<TeamsSharePointBackupFeature> teamsSharePointBackupFactory)
    : IFeature, IBackupTask
{
    public ILogger Logger { get; set; }

    /// <summary>
    /// The Graph and stage providers are disposed only when this method returns, after every backup
    /// below has finished.
    /// </summary>
    public async Task ExecuteTaskAsync(ICloudTask task
        , IPublicCloudRestService restService
        , JalveBex.Core.DTO.Configuration configuration
        , ErrorHandler errorHandler
        , ITaskProgressSender taskProgressSender
        , ActorMaterializer actorMaterializer)
    {
        // Only Teams tasks go further; any other task type throws before any provider is created.
        if (task is not ITeamsCloudTask cloudTask)
        {
            throw new ArgumentNullException(nameof(cloudTask));
        }
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
        var featureHelper = featureHelperFactory.Invoke(task.Guid, task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
        using var graphProvider = graphFactory.Invoke(
            Logger,
            cloudTask.GraphConfig,
            configuration
        );
        // The owner's mail must exist before the EWS provider can be built, so this lookup comes
        // first.
        var teamOwner = await GetTeamsOwnerAsync(cloudTask, graphProvider);
        if (teamOwner == null)
        {
            throw new ArgumentNullException(nameof(teamOwner));
        }
        // The EWS provider is used only by the channel backup.
        var ewsProvider = ewsProviderFactory.Invoke(
            featureHelper.Logger,
            configuration,
            cloudTask.GraphConfig,
            teamOwner,
            featureHelper
        );
        // One stage provider is shared by all three backup features built below.
        using var stageProvider = featureHelper.GetStageProvider(cloudTask);
        // The root container must exist and be undeleted before any child container or backup uses
        // it.
        var teamsRootContainer = await RestoreContainerAsync(cloudTask, restService, featureHelper);
        var teamsCoreBackup = teamsCoreBackupFactory.Invoke(cloudTask.Guid, graphProvider, restService, featureHelper, stageProvider);
        var teamsChannelBackup = teamsChannelBackupFactory.Invoke(cloudTask.Guid, graphProvider, restService, featureHelper, stageProvider);
        var teamsSharePointBackup = teamsSharePointBackupFactory.Invoke(cloudTask.Guid, graphProvider, restService, featureHelper, stageProvider);
        // The files container sits under the root container and goes to both the channel and
        // SharePoint backups.
        var teamsFileContainer = await featureHelper.RestoreContainerAsync(cloudTask, teamsRootContainer, "teamsFiles", ProtectedObjectType.TeamsFile, "0FEztNBde0Wcmix4iPTUvQ");
        // These three tasks start without awaiting, so they run at the same time.
        var backupTeamGroupTask = teamsCoreBackup.BackupTeamGroupDetailsAsync(cloudTask, teamsRootContainer);
        var channelTask = BackupTeamsChannelsAsync(graphProvider, ewsProvider, teamsSharePointBackup, teamsChannelBackup, teamsRootContainer, teamsFileContainer);
        var backupSharePointTask = teamsSharePointBackup.BackupSharePointAsync(cloudTask, teamsRootContainer, featureHelper, taskProgressSender, teamsFileContainer);
        // If any backup throws, the exception comes out here and the task summary below is never
        // set.
        await Task.WhenAll(backupTeamGroupTask, channelTask, backupSharePointTask);
        featureHelper.SetTaskSummary(cloudTask, true, false);

        // Ends the method so the local function below is never reached as a statement.
        return;

        // Captures cloudTask and taskProgressSender from the outer method. It reads the group
        // first because its Mail is the address passed to the channel backup; the null-forgiving
        // operators assume both the group and its Mail are present.
        async Task BackupTeamsChannelsAsync(IMSGraphProvider graphProvider,
            IEWSProvider ewsProvider,
            TeamsSharePointBackupFeature teamSharePointBackup,
            TeamsChannelBackupFeature teamsChannelBackup,
            ProtectedObjectDetails teamsRootContainer,
            ProtectedObjectDetails teamsFileContainer)
        {
            var teamGroup = await GetTeamsGroupAsync(cloudTask, graphProvider);
            await teamsChannelBackup.BackupTeamsChannelsAsync(cloudTask,
                teamSharePointBackup,
                taskProgressSender,
                teamsRootContainer,
                ewsProvider,
                teamGroup!.Mail!,
                teamsFileContainer);
        }
    }

    /// <summary>
    /// Loads the feature container by FeatureContainerGuid and, if it is marked deleted, patches it
    /// back to not deleted.
    /// </summary>
    private static async Task<ProtectedObjectDetails> RestoreContainerAsync(ICloudTask cloudTask, IProtectedObjects selridorRestService, FeatureHelper featureHelper)
    {
        // A null, empty or blank container GUID throws before any REST call.
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureContainerGuid);
        var protectedObject = await selridorRestService.GetProtectedObjectWithPathAsync(cloudTask.FeatureContainerGuid,
            null, cloudTask.CancellationSource.Token)
            ?? throw new InvalidOperationException("Can't get protected object with path");

        // Only a Deleted flag of false returns the object as fetched; any other value takes the
        // patch path.
        if (protectedObject.Deleted == false)
        {
            return protectedObject;
        }

        // The patch keeps the current ExternalSourceId and only clears the deleted mark; the
        // updated object from the helper is returned in place of the fetched one.
        var body = new ProtectedObjectsPatchRequest { Deleted = false, ExternalSourceId = protectedObject.ExternalSourceId };
        var destinationContainer = await featureHelper.UpdateContainerAsync(cloudTask, protectedObject.Guid, body, protectedObject.Path);
        return destinationContainer;
    }

    /// <summary>
    /// Fetches the Graph group whose id is the task's TeamId.
    /// </summary>
    private static async Task<Group> GetTeamsGroupAsync(ITeamsCloudTask cloudTask, IMSGraphProvider graphProvider)
    {
        var timeZones = await graphProvider.GraphClient.Groups[cloudTask.TeamId]
            .Request()
            .GetAsync(cloudTask.CancellationSource.Token);
        return timeZones;
    }

    /// <summary>
    /// Reads only the first page of owners and takes the Mail of the first User in it. For example,
    /// if that page holds a non-User object and then a User, the User's Mail is returned.
    /// </summary>
    private static async Task<string?> GetTeamsOwnerAsync(ITeamsCloudTask cloudTask, IMSGraphProvider graphProvider)
    {
        var teamsOwners = await graphProvider.GraphClient.Groups[cloudTask.TeamId].Owners
            .Request()
            .GetAsync(cloudTask.CancellationSource.Token);
        // Directory objects that are not a User are skipped.
        var owner = teamsOwners.CurrentPage.OfType<User>().FirstOrDefault();
        // No User owner, or a User with no Mail, throws OwnerNotExistException, so null is never
        // returned.
        return owner?.Mail ?? throw new OwnerNotExistException(cloudTask.TeamId);
    }

    /// <summary>
    /// Nothing to release; the providers are disposed inside ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return default;
    }
}
