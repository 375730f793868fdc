/*
 * Backs up the messages of one mail folder through an Akka.NET stream, and finds the mailbox's
 * top-level folders to use as containers. Messages left over from earlier runs are streamed first,
 * then the provider's incremental changes. Each message passes a counting stage, the base class's
 * backup stage, an exception classifier, a stage that moves ids between the shared unprotected and
 * protected dictionaries, and a counter stage. Failed messages are streamed again up to
 * Configuration.Retries times, and any still unprotected are audited as failed. The local
 * synchronization token is stored only after the stream and the retries finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Models.Exchange;
using JalveBex.Core.Office365.Pagination;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Office365.TaskDetails;
using MediatR;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange
{
    /// <summary>
    /// Reuses the base class's BackupMessageFlow, BackupItemsSink and ReBackupItemsSink and adds
    /// the stages below; the generic arguments make mail folders the containers and messages the
    /// items.
    /// </summary>
    internal class ExchangeMailboxBackup : BackupFeatureAkkaBase<MailFolder, Message>
    {
        private readonly IPublicSelridorRestService _selridorRestService;
        private readonly IProviderBase<MailFolder> _providerBase;
        private readonly IMessageProvider _messageProvider;
        /// <summary>
        /// Set again on each BackupIncrementalChangesAsync call, so it holds the path of the last
        /// container processed.
        /// </summary>
        private string _containerPath;

        /// <summary>
        /// Keeps its own references to the REST service and the folder provider for
        /// SynchronizeTreeContainersStructureAsync, and to the message provider for incremental
        /// reads.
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
            Configuration configuration,
            TransferTimeHandler transferTimeHandler
        ) :
            base(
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
        /// Keeps unprotected messages that have no parent folder recorded or that belong to this
        /// container. The result is a new dictionary, so removing entries from it leaves
        /// UnprotectedItems unchanged.
        /// </summary>
        public override ConcurrentDictionary<string, Message> FilterUnprotectedItemsToBackup(IOffice365TaskDetails task, User sourceAccount, ProtectedObjectDetails container)
        {
            return new ConcurrentDictionary<string, Message>(UnprotectedItems
                .Where(
                    ui => string.IsNullOrWhiteSpace(ui.Value.ParentFolderId) ||
                          ui.Value.ParentFolderId == container.ExternalSourceId));
        }

        internal override async Task BackupIncrementalChangesAsync(IOffice365TaskDetails task,
            ProtectedObjectDetails container,
            SynchronizationToken localToken, User sourceAccount,
            ConcurrentDictionary<string, Message> unprotectedItems,
            ConcurrentDictionary<string, Message> protectedItems)
        {
            // Slashes in the folder name are escaped; Path "Mailbox" and Name "A/B" give
            // "Mailbox/A%2FB".
            _containerPath = $"{container.Path}/{container.Name.Replace("/", "%2F")}";
            // Each call creates a new actor system and materializer and disposes them when the
            // method exits.
            using (var system = ActorSystem.Create("system", ActorConfiguration))
            using (var materializer = system.Materializer())
            {
                // Leftover unprotected messages come first, then the change feed. ToEnumerable
                // turns the async feed into a blocking sequence that Source.From can pull.
                var source = Source.From(unprotectedItems.Values).Concat(Source.From(_messageProvider.GetIncrementalChangesInTheMessagesInMailFolderAsync(sourceAccount.Id, container.ExternalSourceId, localToken).ToEnumerable()));

                // The task must implement IUserTaskDetails, otherwise the cast yields null and
                // reading UserEmail throws.
                var localSender = ((task as IUserTaskDetails)!).UserEmail;
                var flow = PreBackupFlow();
                var backupFlow = BackupMessageFlow(task, container, sourceAccount);
                var excepFlow = ExceptionFlow(task);
                var unpFlow = UnprotectedItemsFlow(unprotectedItems, protectedItems);
                var postBackupFlow = PostBackupFlow(task);
                var sink = BackupItemsSink(localSender);
                var sinkReBackup = ReBackupItemsSink(localSender);

                // PreBackupFlow appears only in this first pass, so retried messages are not
                // counted again in the total.
                await source
                    .Via(flow)
                    .Via(backupFlow)
                    .Via(excepFlow)
                    .Via(unpFlow)
                    .Via(postBackupFlow)
                    .RunWith(sink, materializer);

                // Each retry streams the current contents of unprotectedItems, and the loop stops
                // early once the dictionary is empty. With Retries = 3 and every message
                // succeeding on retry 1, only one retry runs. With Retries = 0, no retry runs.
                for (var retryNr = 1; retryNr <= Configuration.Retries && unprotectedItems.Any(); retryNr++)
                {
                    Logger.Debug("Starting ReFlow #{retryNr}", retryNr);
                    // UnprotectedItemsFlow changes unprotectedItems while this source reads it,
                    // which ConcurrentDictionary enumeration allows. Messages that fail again stay
                    // in the dictionary for the next retry.
                    await Source.From(unprotectedItems.Select(x => x.Value))
                        .Via(backupFlow)
                        .Via(excepFlow)
                        .Via(unpFlow)
                        .Via(postBackupFlow)
                        .RunWith(sinkReBackup, materializer);
                }

                // Whatever is still unprotected after the retries gets a "Failed" audit entry and
                // one diagnostic publish per message.
                foreach (var unpMsg in unprotectedItems)
                {
                    // UnprotectedItemsFlow stores the change type under "Action" as a boxed
                    // Office365ChangeType, which this cast unboxes. A message without that key is
                    // audited with None.
                    Office365ChangeType auditAction = (Office365ChangeType)(unpMsg.Value.AdditionalData.ContainsKey("Action")
                        ? unpMsg.Value.AdditionalData["Action"]
                        : Office365ChangeType.None);
                    AddToAuditLog(unpMsg.Value, ((task as IUserTaskDetails)!).UserEmail, "Failed", auditAction, false);
                    await Mediator.Publish(new DiagnosticData
                    (
                        task.Guid,
                        task.FeatureId,
                        new Counter(null, null, 1, null, null, null),
                        null,
                        null,
                        Selridor.Enum.TaskStateType.RUNNING
                    ), task.CancellationSource.Token);
                }

                // Reached only if the stream and the retries completed without throwing, so a
                // failed run does not advance the token.
                TrySetLocalSynchronizationToken(container.ExternalSourceId, _messageProvider.SynchronizationToken);
            }
        }

        /// <summary>
        /// Adds one to _totalItemsCount for each message entering the first pass and passes the
        /// message on unchanged.
        /// </summary>
        private Flow<Message, Message, NotUsed> PreBackupFlow()
        {
            return Flow.Create<Message>()
                .Select(current =>
                {
                    _totalItemsCount.IncrementAndGet();
                    Logger.Verbose("Start processing message {message}", current.Id);

                    return current;
                }) as Flow<Message, Message, NotUsed>;
        }

        /// <summary>
        /// Each tuple carries the message, its change type, a success flag, a skip flag and any
        /// exception. This stage folds the exception into the skip flag and drops it. SelectAsync
        /// with parallelism 1 keeps messages in order.
        /// </summary>
        private Flow<(Message, Office365ChangeType, bool, bool, Exception), (Message, Office365ChangeType, bool, bool), NotUsed> ExceptionFlow(IOffice365TaskDetails task)
        {
            return Flow.Create<(Message, Office365ChangeType, bool, bool, Exception)>()
                .SelectAsync(1, async current =>
                {
                    Logger.Verbose("Process ExceptionFlow {message}", current.Item1.Id);

                    // Skip starts from the incoming flag. A Graph ServiceException with NotFound,
                    // or an AttachmentNotSupportedException, forces it to true. Any other
                    // exception leaves it unchanged, so an unsuccessful message goes on as failed
                    // and is kept for retry.
                    bool skip = current.Item4;
                    if (current.Item5 != null)
                    {
                        Logger.Verbose(
                            current.Item5,
                            "ExceptionFlow: Message {message} has exception", current.Item1.Id);

                        switch (current.Item5)
                        {
                            case ServiceException gex:
                                if (gex.StatusCode == System.Net.HttpStatusCode.NotFound)
                                {
                                    skip = true;
                                }
                                break;

                            case AttachmentNotSupportedException _:
                                skip = true;
                                break;
                            default:
                                break;
                        }
                    }

                    return
                        (
                            current.Item1,
                            current.Item2,
                            current.Item3,
                            skip
                        );
                }) as Flow<(Message, Office365ChangeType, bool, bool, Exception), (Message, Office365ChangeType, bool, bool), NotUsed>;
        }

        /// <summary>
        /// Skipped and successful messages leave unprotectedItems and are recorded in
        /// protectedItems with a null value, but only if they were in unprotectedItems. A message
        /// from the change feed that succeeds on its first try is recorded in neither. Failed
        /// messages are stamped and added to unprotectedItems.
        /// </summary>
        private Flow<(Message, Office365ChangeType, bool, bool), (Message, Office365ChangeType, bool, bool), NotUsed>
            UnprotectedItemsFlow(ConcurrentDictionary<string, Message> unprotectedItems,
                ConcurrentDictionary<string, Message> protectedItems)
        {
            return Flow.Create<(Message, Office365ChangeType, bool, bool)>()
                .Select(current =>
                {
                    Logger.Verbose("Process UnprotectedItemsFlow {message}", current.Item1.Id);

                    if (current.Item4)
                    {
                        if (unprotectedItems.TryRemove(current.Item1.Id, out _))
                            protectedItems.TryAdd(current.Item1.Id, null);
                    }
                    else
                    {
                        if (current.Item3)//ok
                        {
                            if (unprotectedItems.TryRemove(current.Item1.Id, out _))
                                protectedItems.TryAdd(current.Item1.Id, null);
                        }
                        else
                        {
                            // The failure time goes under UnprotectedAtKey in Unix milliseconds,
                            // and the change type goes under "Action", which is read back when the
                            // final failures are audited. AdditionalData is created when it is
                            // null so that these writes succeed.
                            var msg = current.Item1;
                            msg.AdditionalData ??= new Dictionary<string, object>();
                            msg.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            msg.AdditionalData["Action"] = current.Item2;
                            // If the id is already present, as for a message failing again on
                            // retry, TryAdd leaves the stored entry and protectedItems untouched.
                            // Only a new failure removes the id from protectedItems.
                            if (unprotectedItems.TryAdd(current.Item1.Id, current.Item1))
                                protectedItems.TryRemove(current.Item1.Id, out _);
                        }
                    }

                    return current;
                }) ;
        }

        /// <summary>
        /// Skipped messages increment the skipped counter. Successful ones increment the success
        /// counter, clear their error in ErrorHandler and publish a Counter and DeltaCounter of 1.
        /// Failed messages pass through uncounted, because they are reported after the retries.
        /// </summary>
        private Flow<(Message, Office365ChangeType, bool, bool), (Message, Office365ChangeType, bool, bool), NotUsed> PostBackupFlow(IOffice365TaskDetails task)
        {
            return Flow.Create<(Message, Office365ChangeType, bool, bool)>()
                .Select(current =>
                {
                    Logger.Verbose("Stop processing message {message}", current.Item1.Id);


                    if (current.Item4)
                    {
                        _totalSkippedItemsCount.IncrementAndGet();
                    }
                    else
                    {
                        if (current.Item3)
                        {

                            var size = current.Item1.AdditionalData.ContainsKey("size") ? (long)current.Item1.AdditionalData["size"] : 0; 
                                               
                            _successItemsCount.Next();

                            ErrorHandler.ClearError(current.Item1.Id);
                            Mediator.Publish(new DiagnosticData
                            (
                                task.Guid,
                                task.FeatureId,
                                new Counter(1, null, null, null, null, null),
                                new DeltaCounter(1, null),
                                null,
                                Selridor.Enum.TaskStateType.RUNNING
                            ), task.CancellationSource.Token);
                        }
                    }

                    return current;
                }) as Flow<(Message, Office365ChangeType, bool, bool), (Message, Office365ChangeType, bool, bool), NotUsed>;
        }

        /// <summary>
        /// Reads the folder tree page by page and keeps only folders with no parent id. For each
        /// folder not already in containers, matched on ExternalSourceId, it creates and
        /// synchronizes a new ProtectedObjectDetails. Folders that already have a container are
        /// never yielded.
        /// </summary>
        internal override async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeTreeContainersStructureAsync(
            IOffice365TaskDetails task, IReadOnlyCollection<ProtectedObjectDetails> containers, User sourceAccount, SynchronizationToken synchronizationToken)
        {
            await foreach (var currentEntities in _providerBase.GetTreeContainersStructureAsync(sourceAccount.Id,
                synchronizationToken))
            {
                var folders = currentEntities.Where(x => string.IsNullOrWhiteSpace(x.ParentFolderId)).Select(
                    folder =>
                    {
                        var container = (from p in containers
                                         where p.ExternalSourceId == folder.Id
                                         select p).FirstOrDefault();

                        if (container != null)
                            return (false, container);

                        // A well-known name is prefixed in brackets: WellKnownName "inbox" with
                        // DisplayName "Inbox" gives "[inbox] Inbox". Without a well-known name,
                        // the display name is used alone.
                        var description = !string.IsNullOrWhiteSpace(folder.WellKnownName)
                            ? $"[{folder.WellKnownName}] {folder.DisplayName}"
                            : folder.DisplayName;

                        return (
                            true,
                            new ProtectedObjectDetails(
                                task.Guid,
                                folder.DisplayName,
                                description,
                                task.ContainersType.FirstOrDefault(),
                                task.ContainersBasePath,
                                folder.Id,
                                (task as IUserTaskDetails).UserEmail
                            ));
                    }).ToList();
                // ToList builds the whole projection before the synchronization awaits below, so
                // matching runs once per page.
                foreach (var item in folders)
                {
                    if (item.Item1)
                    {
                        var result = await item.Item2.SynchronizeAsync(_selridorRestService).ConfigureAwait(false);
                        if (!result.IsPresent)
                            Logger.Error($"Error synchronizing folder '{item.Item2.Name}'");

                        // A new container is yielded only if synchronization gave it a non-empty
                        // Id. A failed synchronization is already logged above.
                        if (item.Item2.Id != Guid.Empty)
                            yield return item.Item2;
                    }
                }
            }

            // Keyed by the task's ObjectId, not a folder id. It is set only after the caller has
            // enumerated every page.
            TrySetLocalSynchronizationToken(task.ObjectId.ToString(), _providerBase.SynchronizationToken);
        }
    }
}
