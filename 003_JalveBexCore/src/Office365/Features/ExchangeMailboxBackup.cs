/*
 * Backs up the messages of one Exchange mail folder incrementally by streaming them through an
 * Akka Streams pipeline. Items left unprotected by earlier runs are concatenated with the folder's
 * delta changes from the message provider. Each item is then counted, backed up by the base-class
 * flow, classed as skipped, succeeded or failed, sorted between the unprotected and protected
 * dictionaries, and tallied into counters and diagnostics. Failed items stay in the unprotected
 * dictionary and are streamed again up to the configured retry count, without the counting stage.
 * Whatever still fails is audited as failed and reported as an error, and the provider's
 * synchronization token is stored at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Extensions;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using MediatR;
using Microsoft.Graph;
using Serilog;


namespace JalveBex.Core.Office365.Features
{
    // ReSharper disable once UnusedType.Global
    internal class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        private readonly IPublicSelridorRestService _selridorRestService;
        private readonly IProviderBase<MailFolder> _providerBase;
        private readonly IMessageProvider _messageProvider;

        /// <summary>
        /// Set from the container at the start of each incremental run, so it reflects the folder
        /// of the most recent call.
        /// </summary>
        private string _containerPath;

        /// <summary>
        /// Hands the base WellKnownDriveName.None. The message provider is kept here for the delta
        /// query and for reading its synchronization token after a run.
        /// </summary>
        public ExchangeMailboxBackup(
            ILogger logger,
            IPublicSelridorRestService selridorRestService,
            IMessageProvider messageProvider,
            IProviderBase<MailFolder> providerBase,
            IMediator mediator,
            User sourceAccount,
            IStageProvider stageProvider,
            IStorageProvider storageProvider,
            ErrorHandler errorHandler,
            JalveBex.Core.DTO.Configuration configuration,
            TransferTimeHandler transferTimeHandler
        ) : base(
            logger,
            selridorRestService,
            WellKnownDriveName.None,
            providerBase,
            mediator,
            sourceAccount,
            stageProvider,
            storageProvider,
            errorHandler,
            configuration,
            transferTimeHandler
        )
        {
            _selridorRestService = selridorRestService;
            _providerBase = providerBase;
            _messageProvider = messageProvider;
        }

        /// <summary>
        /// Keeps a leftover item when its ParentFolderId matches the container's ExternalSourceId
        /// or is blank, so items with no recorded folder are included for every folder. Example: A
        /// in F1, B in F2 and C with a blank folder, filtered for container F1, give A and C in a
        /// new dictionary.
        /// </summary>
        public override ConcurrentDictionary<string, Message> FilterUnprotectedItemsToBackup(
            OfficeTaskDetails task,
            User sourceAccount,
            ProtectedObjectDetails container)
        {
            return new ConcurrentDictionary<string, Message>(UnprotectedItems.Where(ui =>
                string.IsNullOrWhiteSpace(ui.Value.ParentFolderId) || ui.Value.ParentFolderId == container.ExternalSourceId));
        }

        internal override async Task BackupIncrementalChangesAsync(
            OfficeTaskDetails task,
            ProtectedObjectDetails container,
            SynchronizationToken localToken,
            User sourceAccount,
            ConcurrentDictionary<string, Message> unprotectedItems,
            ConcurrentDictionary<string, Message> protectedItems)
        {
            // Escapes slashes in the folder name so they aren't read as path separators: Path
            // "/Inbox" with Name "A/B" gives "/Inbox/A%2FB".
            _containerPath = $"{container.Path}/{container.Name.Replace("/", "%2F")}";

            // The actor system and materializer are disposed when the method returns, after the
            // first run and every retry have reused them.
            using var system = ActorSystem.Create(name: "system", config: ActorConfiguration);
            using var materializer = system.Materializer();

            //Combine unprotectedItems and incremental changes, so that retry is also included
            Source<Message, NotUsed> source = Source.From(unprotectedItems.Values)
                .Concat(Source.From(
                    _messageProvider.GetIncrementalChangesInTheMessagesInMailFolderAsync(
                        sourceAccount.Id,
                        externalSourceId: container.ExternalSourceId,
                        localToken).ToEnumerable()));

            // Flows are blueprints built once and reused by the first run and every retry. Each
            // tuple carries the message, its change type, a success flag (Item3), a skip flag
            // (Item4) and, before ExceptionFlow, the exception.
            Flow<Message, Message, NotUsed> preBackupFlow =
                PreBackupFlow();
            Flow<Message, (Message, Office365ChangeType, bool, bool, Exception), NotUsed> backupFlow =
                BackupMessageFlow(task, container, sourceAccount);
            Flow<(Message, Office365ChangeType, bool, bool, Exception), (Message, Office365ChangeType, bool, bool), NotUsed> exceptionFlow =
                ExceptionFlow(task);
            Flow<(Message, Office365ChangeType, bool, bool), (Message, Office365ChangeType, bool, bool), NotUsed> unprotectedItemsFlow =
                UnprotectedItemsFlow(unprotectedItems, protectedItems);
            Flow<(Message, Office365ChangeType, bool, bool), (Message, Office365ChangeType, bool, bool), NotUsed> postBackupFlow =
                PostBackupFlow(task);
            Sink<(Message, Office365ChangeType, bool, bool), Task> sink =
                BackupItemsSink(task.UserSettings.User.Email);
            Sink<(Message, Office365ChangeType, bool, bool), Task> reBackupItemsSink =
                ReBackupItemsSink(task.UserSettings.User.Email);

            // The first run streams a snapshot of unprotectedItems.Values followed by the delta
            // feed, which ToEnumerable drains by blocking. Awaiting the sink's task ensures the
            // dictionary holds this run's failures before any retry starts.
            await source
                .Via(preBackupFlow)
                .Via(backupFlow)
                .Via(exceptionFlow)
                .Via(unprotectedItemsFlow)
                .Via(postBackupFlow)
                .RunWith(sink, materializer);

            // Retries omit PreBackupFlow so items aren't counted twice, and the loop stops early
            // once nothing is left. With Retries = 3 and two failures that both succeed on retry
            // #1, only one retry runs. Retries = 0 disables the loop.
            for (var retryNr = 1; retryNr <= Configuration.Retries && unprotectedItems.Any(); retryNr++)
            {
                Logger.Debug("Starting ReFlow #{retryNr}", retryNr);
                // Streams the dictionary's current contents to the re-backup sink. Enumerating a
                // ConcurrentDictionary tolerates the removals UnprotectedItemsFlow makes during
                // the run.
                await Source.From(unprotectedItems.Select(x => x.Value))
                    .Via(backupFlow)
                    .Via(exceptionFlow)
                    .Via(unprotectedItemsFlow)
                    .Via(postBackupFlow)
                    .RunWith(reBackupItemsSink, materializer);
            }

            // Items surviving all retries are final for this call: each gets a "Failed" audit
            // entry and one error published to diagnostics.
            foreach (var entity in unprotectedItems)
            {
                // UnprotectedItemsFlow stores the action as a boxed Office365ChangeType. INVALID
                // is used when the key is absent.
                var action = entity.Value.AdditionalData.ContainsKey("Action")
                    ? (Office365ChangeType) entity.Value.AdditionalData["Action"]
                    : Office365ChangeType.INVALID;
                AddToAuditLog(entity.Value, task.UserSettings.User.Email, "Failed", action, false);

                await Mediator.Publish(
                    new DiagnosticData(
                        task.Guid,
                        task.FeatureId,
                        new Counter(errors: (int?) 1),
                        state: TaskStateType.RUNNING),
                    task.CancellationSource.Token);
            }

            // Stored last, after the first run has fully drained the delta feed. Failed items
            // don't hold the token back; they remain only in unprotectedItems.
            TrySetLocalSynchronizationToken(container.ExternalSourceId, _messageProvider.SynchronizationToken);
        }

        /// <summary>
        /// Used on the first run only, so every message entering from leftovers or the delta feed
        /// increments _totalItemsCount once.
        /// </summary>
        private Flow<Message, Message, NotUsed> PreBackupFlow()
        {
            return Flow.Create<Message>().Select(current =>
            {
                _totalItemsCount.IncrementAndGet();
                Logger.Verbose("Start processing message {message}", current.Id);
                return current;
            });
        }

        private Flow<(Message, Office365ChangeType, bool, bool, Exception), (Message, Office365ChangeType, bool, bool), NotUsed> ExceptionFlow(
            OfficeTaskDetails task)
        {
            // Parallelism 1 handles one element at a time and keeps the order.
            return Flow.Create<(Message, Office365ChangeType, bool, bool, Exception)>()
                //process Exception separately for log purpose
                .SelectAsync(1, async current =>
                {
                    Logger.Verbose("Process ExceptionFlow {message}", current.Item1.Id);
                    var skip = current.Item4;
                    // Turns the exception into the skip flag and then drops it. A 404
                    // ServiceException or an AttachmentNotSupportedException marks the item
                    // skipped. Any other exception keeps the incoming flags, so the item goes on
                    // as a success or failure according to Item3.
                    if (current.Item5 != null)
                    {
                        Logger.Verbose(current.Item5, "ExceptionFlow: Message {message} has exception", current.Item1.Id);
                        switch (current.Item5)
                        {
                            //If message is not found it was deleted in the meantime so we do not count it as error
                            case ServiceException {StatusCode: HttpStatusCode.NotFound}:
                                skip = true;
                                break;
                            case AttachmentNotSupportedException _:
                                skip = true;
                                break;
                        }
                    }

                    return (current.Item1, current.Item2, current.Item3, skip);
                });
        }

        /// <summary>
        /// Skip takes precedence over success, but both branches do the same thing. The item leaves
        /// unprotectedItems and is recorded in protectedItems with a null value, only if the
        /// removal succeeded. A delta item that succeeds on its first pass is therefore not added
        /// to protectedItems here.
        /// </summary>
        private Flow<(Message, Office365ChangeType, bool, bool), (Message, Office365ChangeType, bool, bool), NotUsed> UnprotectedItemsFlow(
            ConcurrentDictionary<string, Message> unprotectedItems,
            ConcurrentDictionary<string, Message> protectedItems)
        {
            return Flow.Create<(Message, Office365ChangeType, bool, bool)>()
                //Move Message to protected or unprotected list
                .Select(current =>
                {
                    Logger.Verbose("Process UnprotectedItemsFlow {message}", current.Item1.Id);
                    if (current.Item4)
                    {
                        if (unprotectedItems.TryRemove(current.Item1.Id, out _))
                        {
                            protectedItems.TryAdd(current.Item1.Id, null);
                        }
                    }
                    else if (current.Item3)
                    {
                        if (unprotectedItems.TryRemove(current.Item1.Id, out _))
                        {
                            protectedItems.TryAdd(current.Item1.Id, null);
                        }
                    }
                    else
                    {
                        //Keep it for retry
                        current.Item1.AdditionalData ??= new Dictionary<string, object>();
                        current.Item1.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        current.Item1.AdditionalData["Action"] = current.Item2;
                        // TryAdd fails when the Id is already present, as when a leftover fails
                        // again. The stored entry then stays and protectedItems is left unchanged.
                        // A newly failed item is removed from protectedItems so it isn't in both
                        // dictionaries.
                        if (unprotectedItems.TryAdd(current.Item1.Id, current.Item1))
                        {
                            protectedItems.TryRemove(current.Item1.Id, out _);
                        }
                    }

                    return current;
                });
        }

        /// <summary>
        /// Only tallies and never alters the tuple. Skipped items increment the skipped count, and
        /// failures pass straight through.
        /// </summary>
        private Flow<(Message, Office365ChangeType, bool, bool), (Message, Office365ChangeType, bool, bool), NotUsed> PostBackupFlow(
            OfficeTaskDetails task)
        {
            return Flow.Create<(Message, Office365ChangeType, bool, bool)>()
                .Select(current =>
                {
                    Logger.Verbose("Stop processing message {message}", current.Item1.Id);
                    if (current.Item4)
                    {
                        _totalSkippedItemsCount.IncrementAndGet();
                        return (current.Item1, current.Item2, current.Item3, current.Item4);
                    }

                    if (!current.Item3)
                    {
                        return (current.Item1, current.Item2, current.Item3, current.Item4);
                    }

                    // A missing "size" key gives 0.
                    var size = current.Item1.AdditionalData.ContainsKey("size")
                        ? (long) current.Item1.AdditionalData["size"]
                        : 0;
                    // Each success increments the success count, clears any error the error
                    // handler holds for this Id, and publishes one success and a delta of one to
                    // diagnostics.
                    _successItemsCount.Next();
                    ErrorHandler.ClearError(current.Item1.Id);
                    Mediator.Publish(
                        new DiagnosticData(
                            task.Guid,
                            task.FeatureId,
                            new Counter(success: 1),
                            new DeltaCounter(1),
                            state: TaskStateType.RUNNING),
                        task.CancellationSource.Token);

                    return (current.Item1, current.Item2, current.Item3, current.Item4);
                });
        }
    }
}
