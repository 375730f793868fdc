/*
 * Runs an Exchange archive mailbox backup for one agent task. It builds the task details, a
 * feature helper keyed by the task guid, and an EWS provider for the user's mailbox. It then
 * confirms that the archive root folder is reachable, gets stage and storage providers, runs
 * ArchiveMailboxBackup and records the task summary. Failures are logged and written into the task
 * state, while cancellation is passed on to the caller.
 */
using System;
using System.Threading.Tasks;
using JalveBex.Core.Feature;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using Serilog;
using Serilog.Events;

namespace JalveBex.Core.Office365.Features; 

[Feature(typeof(ArchiveMailboxBackupTaskMetadata), typeof(Office365Service))]
internal class ArchiveMailboxBackupTask : IFeature {
    private readonly EWSProvider.Factory _ewsProviderFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;

    public ArchiveMailboxBackupTask(EWSProvider.Factory ewsProviderFactory, FeatureHelper.Factory featureHelperFactory) {
        _ewsProviderFactory = ewsProviderFactory;
        _featureHelperFactory = featureHelperFactory;
    }

    public ILogger Logger { get; set; }

    /// <summary>
    /// Holds nothing that needs disposal, so it returns an already completed ValueTask.
    /// </summary>
    public ValueTask DisposeAsync() => default;

    public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService restService, JalveBex.Core.DTO.Configuration configuration) {
        try {
            var taskDetails = new OfficeTaskDetails(task, configuration);
            var email = taskDetails.UserSettings.User.Email;
            var featureHelper = _featureHelperFactory(task.Guid);
            var ewsProvider = _ewsProviderFactory(Logger, configuration, taskDetails.Config, email, featureHelper);

            // A null or empty root id means the archive cannot be reached, so the task stops
            // before any providers are fetched.
            if (string.IsNullOrEmpty(await ewsProvider.GetParentFolderRootIdAsync())) {
                throw new MailboxArchiveAccessException(email);
            }

            // The providers are chosen from the task's additional properties, and the call can be
            // cancelled through the task's token.
            var (stageProvider, storageProvider) = await featureHelper.GetDefaultProvidersAsync(task.AdditionalProperties, restService, task.CancellationSource.Token);

            // The using declaration disposes the backup when the method leaves this scope, which
            // is after the summary is set.
            using var backup = new ArchiveMailboxBackup(configuration, ewsProvider, restService, stageProvider, storageProvider, featureHelper!);
            await backup.ExecuteTaskAsync(taskDetails, forceFullBackup: taskDetails.Options.ForceFullBackup);
            await featureHelper!.SetTaskSummaryAsync(task);
        } catch (MailboxArchiveAccessException e) {
            Logger.FatalWithSource(e, "has thrown an exception", nameof(ArchiveMailboxBackup));
            TaskStateHandler.HandleError(e, task.State);
            // The state type is overwritten after HandleError, so an unreachable archive ends as
            // COMPLETED.
            task.State.StateType = SelridorRestCommunication.Enum.TaskStateType.COMPLETED;
        } catch (JalveBex.Core.Infrastructure.Exceptions.SelridorTaskCanceledException) {
            // Cancellation is rethrown without logging. This catch must come before the general
            // catch.
            throw;
        } catch (Exception e) {
            Logger.FatalWithSource(e, "has thrown an exception", nameof(ArchiveMailboxBackup));
            TaskStateHandler.HandleError(e, task.State);
        }
    }
}
