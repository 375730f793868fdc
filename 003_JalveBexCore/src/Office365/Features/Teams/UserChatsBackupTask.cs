/*
 * Backs up one user's Teams chats. It checks that the task is a user task with a Graph config,
 * then builds EWS, stage and Graph providers and looks the user up through Graph. It makes sure
 * the backup container is live and undeletes it if it was marked deleted. After that it hands the
 * work to the chats backup feature and records a task summary. A Graph 403 is logged as a warning,
 * and the task is then marked successful instead of failed.
 */
using Akka.Streams;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Features.Teams.Backup;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Net;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Teams;

/// <summary>
/// Registers the feature under the key "userChats", which the chats restore metadata also uses,
/// with only the force-full-backup parameter.
/// </summary>
public sealed class UsersChatsBackupFeatureMetadata() : FeatureMetadata(
    new FeatureName("USER CHATS BACKUP"),
    "userChats",
    true,
    new CustomParameterKeyRequestBuilder()
        .SetForceFullBackup()
        .Build()
        .ToImmutableArray());

[Feature(typeof(UsersChatsBackupFeatureMetadata), typeof(Office365Service))]
public class UserChatsBackupTask : IFeature, IBackupTask
{
    private readonly BackupFeatureBase.BackupFactory<TeamsUserChatsBackupFeature> _teamsChatsBackupFeatureFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly EWSProvider.Factory _ewsProviderFactory;

    public UserChatsBackupTask(
        BackupFeatureBase.BackupFactory<TeamsUserChatsBackupFeature> teamsChatsBackupFeatureFactory,
        FeatureHelper.Factory featureHelperFactory,
        MSGraphProvider.GraphFactory graphFactory,
        EWSProvider.Factory ewsProviderFactory)
    {
        _teamsChatsBackupFeatureFactory = teamsChatsBackupFeatureFactory;
        _featureHelperFactory = featureHelperFactory;
        _ewsProviderFactory = ewsProviderFactory;
        _graphFactory = graphFactory;
    }

    public ILogger? Logger { get; set; }

    public async Task ExecuteTaskAsync(ICloudTask task,
        IPublicCloudRestService restService,
        Configuration configuration,
        ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSenders,
        ActorMaterializer actorMaterializer)
    {
        // The helper is created outside the try, so a failure while building it is never seen by
        // the Forbidden filter below.
        var featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSenders,
            actorMaterializer);
        try
        {
            // Wrong task types throw ArgumentNullException inside the try; that is not a
            // ServiceException, so it passes straight through to the caller.
            if (task is not IUserCloudTask cloudTask)
                throw new ArgumentNullException(nameof(cloudTask));

            ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
            
            // The EWS provider is bound to the task's UserEmail and is used only by the backup
            // feature.
            var ewsProvider = _ewsProviderFactory(featureHelper.Logger, configuration, cloudTask.GraphConfig, cloudTask.UserEmail, featureHelper);
            using var stageProvider = featureHelper.GetStageProvider(cloudTask);
            // This provider is built with the task's Logger property, not featureHelper.Logger.
            using var graphProvider =
                _graphFactory(Logger, cloudTask.GraphConfig, configuration);

            // The user's id and email are taken from the task itself, and both must be non-null
            // before Graph is called.
            var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);
            ArgumentNullException.ThrowIfNull(userId);
            ArgumentNullException.ThrowIfNull(userEmail);
            // The returned value is discarded; because the call runs before the container and
            // backup steps, anything it throws stops them.
            await graphProvider.GetUserByIdAsync(userId, userEmail);
            
            var container =
                await RestoreContainerAsync(cloudTask, restService, featureHelper);

            var teamsChatsBackupFeature = _teamsChatsBackupFeatureFactory(task.Guid, graphProvider, restService,
                featureHelper,
                stageProvider);
            
            
            await teamsChatsBackupFeature.BackupChatsAsync(cloudTask, container, ewsProvider, cloudTask.UserEmail);

            // Reached only when the backup completed without throwing.
            featureHelper.SetTaskSummary(cloudTask, true, false);
        }
        catch (ServiceException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            Logger!.Warning("Chat access forbidden [" + ex.Message + "]");
            TaskStateHandler.HandleError(ex, task.State);
            task.State.StateType = Cloud.Models.TaskStateType.Success;
        }
    }

    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Loads the container by FeatureContainerGuid; a null or blank guid throws ArgumentException
    /// and a missing container throws ArgumentNullException. A live container is returned as is. A
    /// deleted one is patched back to Deleted = false with its ExternalSourceId unchanged, and the
    /// updated details are returned.
    /// </summary>
    private static async Task<ProtectedObjectDetails> RestoreContainerAsync(ICloudTask cloudTask,
        IProtectedObjects selridorRestService, FeatureHelper featureHelper)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureContainerGuid);
        
        var container = await selridorRestService.GetProtectedObjectWithPathAsync(cloudTask.FeatureContainerGuid, null, cloudTask.CancellationSource.Token);
        if (container == null)
            throw new ArgumentNullException(nameof(container));

        if (!container.Deleted)
            return container;

        var request = new Selridor.DTO.Request.ProtectedObjectsPatchRequest
        {
            Deleted = false,
            ExternalSourceId = container.ExternalSourceId
        };

        return await featureHelper.UpdateContainerAsync(cloudTask, container.Guid, request, container.Path);
    }
}
