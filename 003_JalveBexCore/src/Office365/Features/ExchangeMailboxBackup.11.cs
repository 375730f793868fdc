/*
 * Backs up an Exchange mailbox for one user and handles the clean-up side of that backup.
 * GetAttachmentsInformation asks the message provider, concurrently, for the attachment list of
 * each changed message. RemoveItems finds the backed-up objects of messages deleted from a folder
 * with a single search and deletes them from the store. ExchangeMailboxBackupTask resolves the
 * source user, builds the Graph, message and folder providers, and hands them to
 * ExchangeMailboxBackup. The task records errors in the task state instead of throwing, and lets
 * cancellation through.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Mail;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;
using Serilog;
using Serilog.Events;
using SystemTask = System.Threading.Tasks.Task;
using Microsoft.Graph.Extensions;
using JalveBex.Core.Logging;
using Message = Microsoft.Graph.Message;
using User = Microsoft.Graph.User;
using JalveBex.Core.Feature;

namespace JalveBex.Core.Office365.Features
{
    internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        /// <summary>
        /// Starts one lookup per message and awaits them all, so the result array keeps the input
        /// order. A failed lookup yields an empty attachment list with success false instead of
        /// throwing. That way one bad message cannot fault the whole Task.WhenAll.
        /// </summary>
        private async Task<(Message message, Office365ChangeType change, string user, List<Attachment> attachments, bool success, Exception exception)[]> GetAttachmentsInformation(string userId, IEnumerable<(Message message, Office365ChangeType change, string user)> messages)
        {
            return await SystemTask.WhenAll(messages.Select(async current =>
            {
                try
                {
                    Logger.Verbose("Get attachments information {message}", current.Item1.Id);
                    // The provider is only called when HasAttachments is true, so a message
                    // without attachments costs no request and is still reported as a success.
                    var attachments = current.Item1?.HasAttachments == true ?
                        await _messageProvider.GetAttachmentsInformationAsync(userId, current.Item1.Id) :
                        new List<Attachment>();

                    return (current.Item1, current.Item2, current.Item3, attachments, true, (Exception)null);
                }
                catch (ServiceException ex) when (ex.IsMatch("ErrorItemNotFound"))
                {
                    Logger.WarningWithSource("item {item} is skip by {errorCode}", nameof(ExchangeMailboxBackup), nameof(GetAttachmentsInformation), current.Item1.Id, ex.Error.Code);

                    return (current.Item1, current.Item2, current.Item3, new List<Attachment>(), false, (Exception)ex);
                }
                catch (Exception ex)
                {
                    Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup), nameof(GetAttachmentsInformation));
                    // Records the failure against the message Id so it shows in the task's error
                    // report.
                    ErrorHandler.SetError(current.Item1.Id, ex);

                    return (current.Item1, current.Item2, current.Item3, new List<Attachment>(), false, ex);
                }
            }));
        }

        /// <summary>
        /// Removes backed-up copies of messages deleted from the mailbox. Each tuple holds the
        /// message, Delete, whether the store delete succeeded, whether it was skipped (no
        /// backed-up copy), and any error.
        /// </summary>
        private async Task<List<(Message, Office365ChangeType, bool, bool, Exception)>> RemoveItems(NameAndGuidListRecord container, IEnumerable<Message> messages)
        {
            // One search covers every message, and the per-message decisions below then work on
            // its results.
            var items = await GetObjectDetailsAsync(messages);

            return items.Select(current =>
            {
                try
                {
                    Logger.Verbose("Remove message (directSender) {message}", current.message.Id);
                    // A message with no backed-up object has nothing to delete: it is reported as
                    // a success with skip set, as the other versions of this feature do.
                    if (current.objectDetails == null)
                    {
                        return (current.message, Office365ChangeType.Delete, true, true, (Exception)null);
                    }

                    // The flag is false both when the search found no object and when the search
                    // itself failed. On failure the details are a non-null empty object, so the
                    // message lands here and is reported as a failed delete rather than a skip.
                    if (!current.isDeleted)
                    {
                        return (current.message, Office365ChangeType.Delete, current.isDeleted, false, (Exception)null);
                    }

                    // The store's answer becomes the success flag of the tuple.
                    var deleted = _selridorRestService.DeleteProtectedObject(current.objectDetails.Guid);

                    // Delete metadata is only queued when the last version carries a non-empty
                    // metadata value. Objects without one are deleted without being added to the
                    // dictionary.
                    if (!string.IsNullOrEmpty(current.objectDetails.LastVersion?.Metadata?.Value))
                    {
                        AddDeleteObjectToDictionary(current.message, current.objectDetails.LastVersion.Metadata.Value);
                    }

                    return (current.message, Office365ChangeType.Delete, deleted, false, (Exception)null);
                }
                catch (SelridorTaskCanceledException)
                {
                    // Cancellation is rethrown so it aborts the whole removal. ToList runs the
                    // lambda eagerly, so the exception surfaces inside this method.
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup), nameof(RemoveItems));
                    ErrorHandler.SetError(current.message.Id, ex);

                    return (current.message, Office365ChangeType.Delete, false, false, ex);
                }
            }).ToList();

            // Returns one tuple per distinct message Id. The flag is true when a non-deleted
            // backed-up object with that Id was found directly in the container.
            async Task<List<(Message message, ProtectedObjectDetails objectDetails, bool isDeleted)>> GetObjectDetailsAsync(IEnumerable<Message> messages)
            {
                // The input is materialised once because it is enumerated again in the catch
                // block.
                var deletingEmails = messages.ToList();
                try
                {
                    var existingEmails = new Dictionary<string, Message>();

                    foreach (var message in deletingEmails)
                    {
                        // TryAdd keeps the first message for each Id. For example, input ids A, A,
                        // B give two entries and two result tuples.
                        existingEmails.TryAdd(message.Id, message);
                    }

                    // The search is limited to non-deleted objects of the mailbox item type that
                    // sit directly under the container, since Recursive is false.
                    var request = new ProtectedObjectUserSearchRequest()
                    {
                        Deleted = false,
                        ExternalSourceIds = existingEmails.Values.Select(message => message.Id),
                        Parent = new NameAndGuidListRecord()
                        {
                            Guid = container.Guid,
                            Name = container.Name
                        },
                        Recursive = false,
                        Types = new List<FileType>() { ItemType.Value }
                    };

                    // ToDictionary throws on a repeated ExternalSourceId. That exception is caught
                    // below and marks every message in the batch as an error.
                    var messageGuids = (await _selridorRestService.SearchProtectedObjectAsync(request)).ToDictionary(kvp => kvp.ExternalSourceId, kvp => kvp);

                    var result = new List<(Message message, ProtectedObjectDetails objectDetails, bool isDeleted)>();
                    // Results follow the dictionary's enumeration and not the caller's order.
                    foreach (var message in existingEmails)
                    {
                        if (messageGuids.TryGetValue(message.Key, out var object_details))
                        {
                            result.Add((existingEmails[message.Key], messageGuids[message.Key], true));
                        }
                        else
                        {
                            result.Add((existingEmails[message.Key], null, false));
                        }
                    }

                    return result;
                }
                catch (SelridorTaskCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup), nameof(RemoveItems));
                    foreach (var message in deletingEmails)
                        ErrorHandler.SetError(message.Id, ex);

                    // Each message gets empty details and a false flag, so RemoveItems reports it
                    // as not deleted and does not skip it.
                    return deletingEmails.Select(s => (s, new ProtectedObjectDetails(), false)).ToList();
                }
            }
        }
    }

    /// <summary>
    /// Describes the feature to the framework: a display name, the "mailbox" value, a flag, and one
    /// custom parameter built for forcing a full backup.
    /// </summary>
    public sealed class ExchangeMailboxBackupTaskMetadata : FeatureMetadata
    {
        public ExchangeMailboxBackupTaskMetadata() : base(
            new FeatureName("EXCHANGE MAILBOX BACKUP"),
            "mailbox",
            true,
            new CustomParameterKeyRequestBuilder()
                .SetForceFullBackup(null)
                .Build()
            .ToImmutableArray())
        { }
    }

    /// <summary>
    /// The attribute ties this task to its metadata and to Office365Service.
    /// </summary>
    [Feature(typeof(ExchangeMailboxBackupTaskMetadata), typeof(Office365Service))]
    public sealed class ExchangeMailboxBackupTask : IFeature, IAsyncDisposable
    {
        private readonly Providers.MessageProvider.Factory _messageProviderFactory;
        private readonly ProviderBase.Factory<MailFolder> _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;

        /// <summary>
        /// Only stores the injected dependencies. The providers are created per run in
        /// ExecuteTaskAsync because they need the task's configuration and user.
        /// </summary>
        public ExchangeMailboxBackupTask(ILogger logger, MediatR.IMediator mediator,
            Providers.MessageProvider.Factory messageProviderFactory,
            ProviderBase.Factory<MailFolder> providerBase,
            MSGraphProvider.GraphFactory graphFactory,
            ErrorHandler errorHandler,
            Configuration configuration,
            TransferTimeHandler transferTimeHandler,
            FeatureHelper.Factory featureHelperFactory)
        {
            Logger = logger;
            _messageProviderFactory = messageProviderFactory;
            _providerBaseFactory = providerBase;
            _graphFactory = graphFactory;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
            _featureHelperFactory = featureHelperFactory;
        }

        public ILogger Logger { get; set; }
        private MediatR.IMediator Mediator { get; }
        private ErrorHandler ErrorHandler { get; }
        private Configuration Configuration { get; }
        private TransferTimeHandler TransferTimeHandler { get; }
        private readonly FeatureHelper.Factory _featureHelperFactory;

        #region IAsyncDisposable

        /// <summary>
        /// Nothing is held between runs, because each provider is disposed inside ExecuteTaskAsync,
        /// so disposal completes at once.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return default;
        }

        #endregion IAsyncDisposable

        public async SystemTask ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService, Configuration configuration)
        {
            try
            {
                // The helper is created per task Guid.
                var featureHelper = _featureHelperFactory(task.Guid);
                var taskDetails = new OfficeTaskDetails(task, configuration);
                // The using declarations dispose the Graph, message and folder providers when the
                // try block ends, after the backup has finished.
                using var graphProvider = _graphFactory(Logger, taskDetails.Config);
                var sourceAccount = await graphProvider.GetUserAsync(taskDetails.UserSettings.User.Email);
                // A mailbox owner missing from the tenant stops the run. The exception is caught
                // below and written to the task state.
                if (sourceAccount == null)
                {
                    throw new UserNotFoundException(taskDetails.UserSettings.User.Email);
                }

                // Supplies the stage and storage providers that the backup writes through.
                var providers = await featureHelper.GetDefaultProvidersAsync(task.AdditionalProperties, selridorRestService, task.CancellationSource.Token);

                using var messageProvider = _messageProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
                // The folder provider is scoped to the resolved user's Id, with
                // WellKnownDriveName.None.
                using var providerBase = _providerBaseFactory(
                    Logger,
                    graphProvider,
                    taskDetails.Config,
                    sourceAccount.Id,
                    TransferTimeHandler,
                    Configuration,
                    WellKnownDriveName.None);

                // The task details are built from the configuration argument, while the backup
                // receives the injected Configuration.
                await new ExchangeMailboxBackup(Logger,
                    selridorRestService,
                    messageProvider,
                    providerBase,
                    Mediator,
                    sourceAccount,
                    providers.StageProvider,
                    providers.StorageProvider,
                    ErrorHandler,
                    Configuration,
                    TransferTimeHandler).ExecuteTaskAsync(task, selridorRestService, Configuration);
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation propagates to the caller unchanged.
                throw;
            }
            catch (Exception ex)
            {
                Logger.FatalWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackupTask), nameof(ExecuteTaskAsync));
                // Every other error is logged as fatal and stored on the task state instead of
                // being rethrown, so the caller sees a completed task.
                TaskStateHandler.HandleError(ex, task.State);
            }
        }
    }
}
