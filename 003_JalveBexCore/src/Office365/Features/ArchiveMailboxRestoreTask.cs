/*
 * Restores archive mailbox data for an agent task. It picks a destination mailbox, gets the
 * default stage provider and then every storage provider, builds an ArchiveMailboxRestore around
 * an EWS provider bound to that mailbox, runs it and writes the task summary. Cancellation
 * propagates, while any other exception is logged and recorded into the task state.
 */
using System;
using System.Threading.Tasks;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using Serilog;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Infrastructure.Builders;
using System.Collections.Immutable;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Office365.Features {

    [Feature(typeof(ArchiveMailboxRestoreFeatureMetadata), typeof(Office365Service))]
    internal class ArchiveMailboxRestoreTask : IFeature, IAsyncDisposable {
        private readonly EWSProvider.Factory _ewsProviderFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;

        public ArchiveMailboxRestoreTask(EWSProvider.Factory ewsProviderFactory, FeatureHelper.Factory featureHelperFactory) {
            _ewsProviderFactory = ewsProviderFactory;
            _featureHelperFactory = featureHelperFactory;
        }

        /// <summary>
        /// Returns an already completed ValueTask and releases nothing.
        /// </summary>
        public ValueTask DisposeAsync() {
            return default;
        }

        /// <summary>
        /// Needs to be assigned before ExecuteTaskAsync, which hands it to the EWS provider factory
        /// and logs with it on failure.
        /// </summary>
        public ILogger Logger { get; set; }

        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService, Configuration configuration) {
            try {
                var featureHelper = _featureHelperFactory(task.Guid);
                var officeTaskDetails = new OfficeTaskDetails(task, configuration);

                // A null, empty or whitespace Destination such as "  " falls back to the task
                // user's email, so the restore targets that user's own mailbox.
                var destinationAccountMail = task.Options.Destination ?? "";
                if (string.IsNullOrWhiteSpace(destinationAccountMail)) {
                    destinationAccountMail = officeTaskDetails.UserSettings.User.Email;
                }

                // Only the stage provider is kept, and the storage provider lookup below takes it
                // as an input, so this call comes first.
                var (stageProvider, _) = await featureHelper.GetDefaultProvidersAsync(task.AdditionalProperties, selridorRestService,
                    task.CancellationSource.Token);
                var storageProviders = await featureHelper.GetAllStorageProvidersAsync(task.AdditionalProperties, selridorRestService, stageProvider,
                    task.CancellationSource.Token);

                var backup = new ArchiveMailboxRestore(_ewsProviderFactory(Logger, configuration, officeTaskDetails.Config, destinationAccountMail, featureHelper), selridorRestService, featureHelper, storageProviders);

                await backup.ExecuteTaskAsync(task, officeTaskDetails, configuration);
                // Runs only after the restore finishes without throwing.
                await featureHelper.SetTaskSummaryAsync(task, false);
            } catch (SelridorTaskCanceledException) {
                // Rethrown so a cancellation is not logged or recorded as an error.
                throw;
            } catch (Exception e) {
                Logger.FatalWithSource(e, "has thrown an exception", nameof(ArchiveMailboxRestore), nameof(ExecuteTaskAsync));
                TaskStateHandler.HandleError(e, task.State);
            }
        }
    }
}
