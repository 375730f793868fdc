/*
 * Restores backed-up mail items into a destination mailbox by streaming version records through an
 * Akka.Streams pipeline. Records are first filtered against the destination's current message
 * metadata, then mapped to a target folder and calendar method. Each staged MIME copy is read and
 * written through the EWS or import/export provider, and the resulting id and extra data are
 * recorded. Successes are counted and logged, while failures collect in a shared concurrent
 * dictionary that is replayed through the same restore and post-restore flows for up to
 * Configuration.Retries rounds. All runs share one actor system and materializer that live only
 * for a single RestoreItemsAsync call.
 */
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Metadata;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using MimeKit;
using Newtonsoft.Json;
using JalveBex.Core.Cloud.Models;
using Task = System.Threading.Tasks.Task;
using User = Microsoft.Graph.User;
using FileType = JalveBex.Core.Cloud.Models.ProtectedObjectType;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Mailbox restore built on RestoreFeatureBase with MailFolder as the container type and Graph
    /// Message as the item type; the counters, _overwrite, StageProvider and ErrorHandler it uses
    /// come from the base.
    /// </summary>
    public class ExchangeMailboxRestoreFeature : RestoreFeatureBase<MailFolder, Microsoft.Graph.Message>
    {
        private readonly IMessageProvider _messageProvider;
        private readonly IExchangeOnlineImportExportProvider _exchangeGraphProvider;
        private readonly IEWSProviderLegacy _ewsProvider;
        private readonly IFeatureToggleManager _featureToggleManager;
        /// <summary>
        /// Supplies the destination's existing message metadata, which FilterItemsToRestore uses to
        /// skip or match items.
        /// </summary>
        private readonly MessageMetadataProvider _messageMetadataProvider;
        /// <summary>
        /// Mailbox that receives the restored mail: its Id addresses Graph calls, and its Mail
        /// address appears in each log line's details.
        /// </summary>
        private readonly User _destinationAccount;
        private readonly FeatureHelper _featureHelper;
        public ExchangeMailboxRestoreFeature(
            ILogger logger,
            IPublicCloudRestService cloudRestService,
            IMessageProvider messageProvider,
            IExchangeOnlineImportExportProvider exchangeGraphProvider,
            IEWSProviderLegacy ewsProvider,
            IProviderBase<MailFolder> providerBase,
            User destinationAccount,
            ErrorHandler errorHandler,
            JalveBex.Core.DTO.Configuration configuration,
            TransferTimeHandler transferTimeHandler,
            MessageMetadataProvider messageMetadataProvider,
            FeatureHelper featureHelper,
            IStageProvider stageProvider,
            IFeatureToggleManager featureToggleManager)
            : base(logger,
                   cloudRestService,
                   providerBase,
                   featureHelper,
                   destinationAccount,
                   errorHandler,
                   configuration,
                   transferTimeHandler,
                   stageProvider)
        {
            _messageProvider = messageProvider;
            _exchangeGraphProvider = exchangeGraphProvider;
            _ewsProvider = ewsProvider;
            _featureToggleManager = featureToggleManager;
            _messageMetadataProvider = messageMetadataProvider;
            _destinationAccount = destinationAccount;
            _featureHelper = featureHelper;
        }

        /// <summary>
        /// Containers are reported as directories and items as emails; FeatureName is the label
        /// "mailbox".
        /// </summary>
        internal override Lazy<FileType> ContainerType => new Lazy<FileType>(FileType.DIRECTORY);

        internal override Lazy<string> FeatureName => new Lazy<string>("mailbox");

        internal override Lazy<FileType> ItemType => new Lazy<FileType>(FileType.EMAIL);

        #region Restore

        /// <summary>
        /// Terminal stage for retry rounds: it logs each outcome and removes successes from the
        /// shared retry dictionary, so the next round only resends what still failed.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord, string, string, bool, string, string), Task<Done>> ReRestoreSink(
            IUserCloudTask task,
            string userAccountEmail,
            ConcurrentDictionary<string, (ProtectedObjectVersionListRecord, string, string, string)> emailsToReRestore,
            int retryCount,
            bool showMoveToQueueMessage)
        {
            return Sink.ForEach<(ProtectedObjectVersionListRecord, string, string, bool, string, string)>(current =>
            {
                if (current.Item4)
                {
                    // Removing by version Guid matches the key RestoreSink used when it queued the
                    // item.
                    emailsToReRestore.TryRemove(current.Item1.Guid, out _);
                    Logger.Information("Item '{@versionGuid}', action '{@action}', status 'completed'", current.Item1.Guid, Office365ChangeType.ReRestore);
                    Logger.Information("\t{operation}\t{account}\t{type}\t{@object}", "Restore Completed", userAccountEmail, "Message", current.Item6);
                }
                else
                {
                    // True on every round but the last, so an item is reported as requeued until
                    // the final round, which logs it as a definite failure.
                    if (showMoveToQueueMessage)
                    {
                        Logger.Error("Item '{@versionGuid}', action '{@action}', status 'failed, moved to queue (#{retryCount})'", current.Item1.Guid, Office365ChangeType.ReRestore, retryCount);
                    }
                    else
                    {
                        Logger.Information("\t{operation}\t{account}\t{type}\t{@object}", "Restore Failed", userAccountEmail, "Message", current.Item6);
                        Logger.Error("Item '{@versionGuid}', action '{@action}', status 'failed (#{retryCount})'", current.Item1.Guid, Office365ChangeType.ReRestore, retryCount);
                    }
                }
            });
        }

        /// <summary>
        /// Wraps Sender as a single-input, single-output flow, so the main run and each retry round
        /// can plug in the same restore stage.
        /// </summary>
        internal Flow<
            (ProtectedObjectVersionListRecord, string, string, string),
            (ProtectedObjectVersionListRecord, string, string, bool, string, string),
            Akka.NotUsed> RestoreFlow(IUserCloudTask task, MailFolder entryPoint)
        {
            return Flow.FromGraph(GraphDsl
               .Create<
                   FlowShape<
                       (ProtectedObjectVersionListRecord, string, string, string),
                       (ProtectedObjectVersionListRecord, string, string, bool, string, string)>>(builder =>
               {
                   // With one output and one input, the Broadcast and Merge act as plain entry and
                   // exit ports of the graph; the parallel width comes from the balancer between
                   // them.
                   var balancer = builder.Add(new Broadcast<(ProtectedObjectVersionListRecord, string, string, string)>(1));
                   var merge = builder.Add(new Merge<(ProtectedObjectVersionListRecord, string, string, bool, string, string)>(1));
                   var workFlow = Sender(task, entryPoint);

                   // FlowHelpers.Balancer receives the Sender flow and
                   // Configuration.ConcurrencySize; because Sender itself runs one element at a
                   // time, any concurrency has to come from this stage.
                   builder.From(balancer).Via(FlowHelpers.Balancer(workFlow, Configuration.ConcurrencySize)).To(merge);
                   return new FlowShape<(ProtectedObjectVersionListRecord, string, string, string), (ProtectedObjectVersionListRecord, string, string, bool, string, string)>(balancer.In, merge.Out);
               }));
        }

        /// <summary>
        /// Drives the whole restore: one main pass over every included record, then retry rounds
        /// over the failures, all inside one actor system that is disposed when the method returns.
        /// </summary>
        internal override async Task RestoreItemsAsync(
            IUserCloudTask task,
            IEnumerable<ProtectedObjectVersionListRecord> includeInRestoreItems,
            MailFolder entryPoint,
            Dictionary<string, MailFolder> restoredSourceContainers,
            MailFolder currentFolder,
            Dictionary<string, object> additionalData = null)
        {
            // Every stream run is awaited inside these using blocks, so the materializer is never
            // disposed while a run is still active.
            using (var system = ActorSystem.Create("system", ActorConfiguration))
            using (var materializer = system.Materializer())
            {
                // The entry point is passed only when no current folder is given, so the lookup is
                // scoped to whichever folder the items are going into.
                var messagesMetadata = await _messageMetadataProvider.GetMetadataAsync(includeInRestoreItems.ToList(), currentFolder == null ? entryPoint : null, currentFolder, _destinationAccount,
                    task.UserEmail, task.CancellationSource.Token);
                // Keyed by version Guid and holding the input-shaped tuple, so a failed item can
                // be fed straight back into restoreFlow without rebuilding it.
                var emailsToReRestore = new ConcurrentDictionary<string, (ProtectedObjectVersionListRecord, string, string, string)>();

                // The Select after MainSource keeps the same four fields and just yields the tuple
                // shape the later flows expect.
                var queueSource = MainSource(
                    task.CancellationSource.Token,
                    includeInRestoreItems,
                    task,
                    entryPoint,
                    restoredSourceContainers,
                    messagesMetadata)
                .Select(current => (current.Item1, current.Item2, current.Item3, current.Item4));

                // The flows are blueprints, so restoreFlow and postRestoreFlow are materialized
                // again for every retry round; PreRestoreFlow is used only in the main run, so
                // retries do not increase the processed count.
                var preRestoreFlow = PreRestoreFlow();
                var restoreFlow = RestoreFlow(task, entryPoint);
                var postRestoreFlow = PostRestoreFlow(task);

                // In the main run, failures are only queued here and not marked as final.
                var restoreSink = RestoreSink(task.UserEmail, emailsToReRestore);
                await queueSource.Via(preRestoreFlow).Via(restoreFlow).Via(postRestoreFlow).RunWith(restoreSink, materializer);

                //Re upload failed restore
                var cancellationToken = task.CancellationSource.Token;
                // A cancelled task stops before any retry round begins.
                cancellationToken.ThrowIfCancellationRequested();

                // Runs at most Configuration.Retries rounds and stops early once the dictionary is
                // empty; with Retries = 3, rounds 1 and 2 report items as moved to the queue and
                // round 3 reports the final failure. With Retries = 0, no round runs.
                for (var retry = 1; retry <= Configuration.Retries && emailsToReRestore.Any(); retry++)
                {
                    var showMoveToQueueMessage = retry < Configuration.Retries;

                    // The source reads the same dictionary that ReRestoreSink removes from during
                    // the run; ConcurrentDictionary permits that while it is being enumerated.
                    var sasQueueSource = Source.From(emailsToReRestore)
                                               .Select(current => (current.Value.Item1, current.Value.Item2, current.Value.Item3, current.Value.Item4));

                    var reRestoreSink = ReRestoreSink(task, task.UserEmail, emailsToReRestore, retry, showMoveToQueueMessage);

                    await sasQueueSource.Via(restoreFlow).Via(postRestoreFlow).RunWith(reRestoreSink, materializer);
                }

                // Items that still fail after the last round are dropped here; their errors remain
                // with ErrorHandler.
                emailsToReRestore.Clear();
            }
        }
        /// <summary>
        /// Counts every item that reaches the restore stage in the main run and passes it on
        /// unchanged.
        /// </summary>
        private Flow<
            (ProtectedObjectVersionListRecord, string, string, string),
            (ProtectedObjectVersionListRecord, string, string, string),
            Akka.NotUsed>
            PreRestoreFlow()
        {
            return Flow.Create<(ProtectedObjectVersionListRecord, string, string, string)>()
                       .Select(current =>
                       {
                           _totalProcessedItemsCount.IncrementAndGet();
                           return current;
                       });
        }
        /// <summary>
        /// Turns a successful restore into progress: the success counter, a cleared error for that
        /// version Guid, and one successful object on the task. Failures pass through untouched.
        /// </summary>
        private Flow<
            (ProtectedObjectVersionListRecord, string, string, bool, string, string),
            (ProtectedObjectVersionListRecord, string, string, bool, string, string),
            Akka.NotUsed>
            PostRestoreFlow(
            IUserCloudTask task)
        {
            return Flow.Create<(ProtectedObjectVersionListRecord, string, string, bool, string, string)>()
                       .Select(current =>
                       {
                           if (current.Item4)
                           {
                               _successItemsCount.IncrementAndGet();
                               // Clears any error recorded for this item on an earlier failed
                               // attempt, so an item that succeeds on a retry is not left marked
                               // as failed.
                               ErrorHandler.ClearError(current.Item1.Guid);
                               FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulObjects: 1));
                           }
                           return current;
                       });
        }
        /// <summary>
        /// Main-run terminal stage: logs successes and queues failures for the retry loop in
        /// RestoreItemsAsync.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord, string, string, bool, string, string), Task<Done>> RestoreSink(
            string userAccountEmail,
            ConcurrentDictionary<string, (ProtectedObjectVersionListRecord, string, string, string)> emailsToReRestore)
        {
            return Sink.ForEach<(ProtectedObjectVersionListRecord, string, string, bool, string, string)>(current =>
            {
                if (current.Item4)
                {
                    Logger.Information("Item '{versionGuid}', action '{action}', status completed", current.Item1.Guid, Office365ChangeType.Restore);
                    Logger.Information("\t{operation}\t{account}\t{type}\t{@object}", "Restore Completed", userAccountEmail, "Message", current.Item6);
                }
                else
                {
                    Logger.Information("Item '{versionGuid}', action '{action}', status 'failed, moved to queue'", current.Item1.Guid, Office365ChangeType.Restore);
                    // Item5 of the output is the original external source id, so the stored tuple
                    // recovers the exact four-field input that Sender accepts; TryAdd keeps only
                    // the first entry per Guid.
                    emailsToReRestore.TryAdd(current.Item1.Guid, (current.Item1, current.Item2, current.Item3, current.Item5));
                }
            });
        }
        /// <summary>
        /// Builds the tab-separated text for the restore log: date, subject, an empty column, then
        /// the destination address.
        /// </summary>
        public string GetMessageDetails(MimeMessage msg, User destinationAccount)
        {
            // Uses the Date header, falls back to ResentDate, and keeps MinValue when neither is
            // later than it; MinValue then prints as an empty date column.
            var messageDate = msg.Date > DateTimeOffset.MinValue ? msg.Date.ToLocalTime() :
                              msg.ResentDate > DateTimeOffset.MinValue ? msg.ResentDate.ToLocalTime() :
                              DateTimeOffset.MinValue;

            // Truncates to at most 99 characters, so a 150-character subject keeps its first 99. A
            // null subject stays null and prints as "<empty subject>".
            var subject = msg.Subject?.Substring(0, Math.Min(msg.Subject.Length, 99));

            return (messageDate != DateTimeOffset.MinValue ? messageDate.ToString() : "") + "\t" +
                   (string.IsNullOrEmpty(subject) ? "<empty subject>" : subject) + "\t" +
                   "\t" +
                   $"Restored to: {destinationAccount.Mail}";
        }
        /// <summary>
        /// Restores one staged message per element and reports whether it worked, retrying in place
        /// when the server is busy or when EWS rejects the item for being the wrong meeting type.
        /// </summary>
        internal Flow<
        (ProtectedObjectVersionListRecord, string, string, string),
        (ProtectedObjectVersionListRecord, string, string, bool, string, string),
        Akka.NotUsed> Sender(IUserCloudTask task, MailFolder entryPoint)
        {
            return Flow.Create<(ProtectedObjectVersionListRecord, string, string, string)>()
                       .SelectAsync(1, async current =>
                       {
                           // Declared outside the loop, so an id set by one pass is still visible
                           // to later passes and to the cleanup check after the try.
                           string newMessageId = null;
                           string messageDetails = null;
                           // Set only by the busy-server and meeting-type catch branches, which
                           // end the pass with continue and send control straight back to the
                           // while check.
                           bool processMessageAgain = false;
                           bool restored = false;

                           do
                           {
                               try
                               {
                                   // Item2 is the target folder id in Graph format; EWS calls need
                                   // it converted, and the same value also serves as the import
                                   // target for the other provider.
                                   var messageId = EwsConverter.ConvertToEwsIdFormat(current.Item2);
                                   var folderId = new FolderId(messageId);

                                   // The staged copy is addressed by the parent and version Guids
                                   // and read fresh on every pass, since finally releases it each
                                   // time.
                                   var stream = await StageProvider.GetReadStreamAsync(new GuidStreamParameters(current.Item1.ParentGuid, current.Item1.Guid), task.CancellationSource.Token);
                                   await using (stream)
                                   await using (var ms = new MemoryStream())
                                   {
                                       // Buffers the entire message in memory, because the bytes
                                       // are needed both for MIME parsing and as the payload for
                                       // the provider call.
                                       await stream.CopyToAsync(ms);
                                       var data = ms.ToArray();
                                       var msg = UnboxMimeMessage(data);
                                       messageDetails = GetMessageDetails(msg, _destinationAccount);

                                       // Item3 is the calendar method. A plain message goes
                                       // through the first case when not overwriting and through
                                       // the second when overwriting, since the guard sends the
                                       // overwrite case on.
                                       switch (current.Item3)
                                       {
                                           case string a when (a.Equals("") || a.Equals("#microsoft.graph.message")) && !_overwrite.Value:
                                               {
                                                   // Through the import of the export API when the tenant
                                                   // uses it in place of EWS, as the backup does.
                                                   newMessageId = _featureToggleManager.IsDisable(FeatureToggleId.LegacyExchangeProvider)
                                                       ? _ewsProvider.RestoreEmail(folderId, current.Item1.Guid, data)
                                                       : await _exchangeGraphProvider.ImportItemAsync(messageId, new MemoryStream(data), task.CancellationSource.Token);
                                                   break;
                                               }
                                           // Overwrite path: updates the item already present in
                                           // the mailbox, preferring the id recorded by an earlier
                                           // restore over the original external id in Item4.
                                           case "":
                                           case "#microsoft.graph.message":
                                               {
                                                   newMessageId = await _ewsProvider.UpdateEmailAsync(current.Item1.NewExternalSourceId ?? current.Item4, data);
                                                   break;
                                               }
                                           // Meeting items always go through EWS with the
                                           // method-specific call, whether or not overwrite is
                                           // set.
                                           case "#microsoft.graph.eventMessageRequest":
                                               {
                                                   newMessageId = _ewsProvider.RestoreMeetingRequest(folderId, current.Item1.Guid, data);
                                                   break;
                                               }
                                           case "#microsoft.graph.eventMessage":
                                               {
                                                   newMessageId = _ewsProvider.RestoreMeetingCancellation(folderId, current.Item1.Guid, data);
                                                   break;
                                               }
                                           case "#microsoft.graph.eventMessageResponse":
                                               {
                                                   newMessageId = _ewsProvider.RestoreMeetingResponse(folderId, current.Item1.Guid, data);
                                                   break;
                                               }
                                           // Also reached by the "reply" and "cancel" values that
                                           // the catch block assigns. Here newMessageId is not
                                           // set, so it keeps whatever an earlier pass left in it.
                                           default:
                                               {
                                                   Logger.Error("An unknown message calendar method: {@mcm} for message {message}", current.Item3, current.Item1.Guid);
                                                   break;
                                               }
                                       }

                                       // An empty id is logged as missing, the same as null, but
                                       // only null counts as not restored below.
                                       if (!string.IsNullOrEmpty(newMessageId))
                                       {
                                           newMessageId = EwsConverter.ConvertToGraphIdFormat(newMessageId);
                                           // Tags the new Graph message with the original external
                                           // id, then records the new id against the entry point
                                           // and the parent, so a later backup or overwrite can
                                           // match it.
                                           await _messageProvider.SetAdditionalDataAsync(_destinationAccount.Id, newMessageId, current.Item4);
                                           await UpdateObjectNewExternalSourceId(entryPoint, newMessageId, current.Item1.ParentGuid, task);
                                       }
                                       else
                                       {
                                           Logger.Error("Message {message} doesn't have new id", current.Item1.Guid);
                                       }
                                       // The size is taken from the staged stream and counts
                                       // toward progress only when the message was restored.
                                       var messageSize = stream.Length;
                                       processMessageAgain = false;
                                       // Assigned only after the follow-up calls succeed. If
                                       // either throws, restored stays false while newMessageId is
                                       // set, which triggers the cleanup below.
                                       restored = newMessageId != null;
                                       if (restored)
                                       {
                                           FeatureHelper.SetProgress(task, messageSize);
                                       }
                                   }
                               }
                               catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
                               {
                                   // Task-level interruptions, such as cancellation as judged by
                                   // TaskStateHandler, escape the loop and fail the stream rather
                                   // than being counted as a per-item failure.
                                   throw;
                               }
                               catch (Exception e)
                               {
                                   // The server's requested back-off is honoured by blocking the
                                   // thread, and then the same message is tried again with no
                                   // limit on the number of attempts.
                                   if (e.InnerException is ServerBusyException exception)
                                   {
                                       var backoffMilliseconds = exception.BackOffMilliseconds;
                                       Logger.Error("The server cannot service this request right now. " +
                                                          "Agent will try again later in {time} milliseconds", backoffMilliseconds);
                                       Thread.Sleep(TimeSpan.FromMilliseconds(backoffMilliseconds));
                                       processMessageAgain = true;
                                       continue;
                                   }

                                   // EWS rejects an item whose real type differs from the chosen
                                   // call. The method is switched and the message retried, for
                                   // example to the cancellation call when the rejection mentions
                                   // a meeting request.
                                   if (e.InnerException is ServiceLocalException serviceException)
                                   {
                                       if (serviceException.Message.Contains("(MeetingRequest)"))
                                       {
                                           current.Item3 = "#microsoft.graph.eventMessage";
                                           processMessageAgain = true;
                                           continue;
                                       }

                                       if (serviceException.Message.Contains("(MeetingResponse)"))
                                       {
                                           current.Item3 = "reply";
                                           processMessageAgain = true;
                                           continue;
                                       }

                                       if (serviceException.Message.Contains("(MeetingCancellation)"))
                                       {
                                           current.Item3 = "cancel";
                                           processMessageAgain = true;
                                           continue;
                                       }
                                   }
                                   else
                                   {
                                       // Other errors are logged and recorded against the version
                                       // Guid, so the item is reported as failed and queued for
                                       // retry. A ServiceLocalException without one of the three
                                       // markers is neither logged nor recorded here.
                                       Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeMailboxRestoreFeature));
                                       ErrorHandler.SetError(current.Item1.Guid, e);
                                   }
                               }
                               finally
                               {
                                   // Each pass lets go of the staged copy it read; a retry reads it again.
                                   StageProvider.FinishWithStream(current.Item1.Guid);
                               }

                               // Removes a message that was created but not completed, so that a
                               // retry round does not leave a duplicate; CancellationToken.None
                               // lets the removal run even during cancellation.
                               if (!restored && !string.IsNullOrEmpty(newMessageId))
                               {
                                   try
                                   {
                                       await _messageProvider.DeleteAsync(_destinationAccount.Id, newMessageId, CancellationToken.None);
                                   }
                                   catch (Exception cleanupException)
                                   {
                                       Logger.ErrorWithSource(cleanupException, "can't cleanup", "ExchangeMailboxBackup");
                                   }
                               }
                           } while (processMessageAgain);
                           // Returns the possibly changed calendar method, which is what
                           // RestoreSink stores for retry, along with the restore flag, the
                           // original external id and the log details.
                           return (current.Item1, current.Item2, current.Item3, restored, current.Item4, messageDetails);
                       });
        }

        /// <summary>
        /// Decides which records are restored by checking them against the destination's current
        /// messages. Batches of up to four, or whatever arrives within one second, share one
        /// progress update.
        /// </summary>
        private Flow<
                ProtectedObjectVersionListRecord,
                (ProtectedObjectVersionListRecord, Microsoft.Graph.Message, string),
                Akka.NotUsed>
                FilterItemsToRestore(
            CancellationToken token,
            IUserCloudTask task,
            List<Microsoft.Graph.Message> messagesMetadata)
        {
            return Flow.Create<ProtectedObjectVersionListRecord>()
                .GroupedWithin(4, TimeSpan.FromSeconds(1))
                .SelectAsync(1, async dbMessages =>
                {
                    var results = new List<(ProtectedObjectVersionListRecord, Microsoft.Graph.Message, string)>();
                    var dbMessagesList = dbMessages.ToList();

                    // Builds the two id lookups from the metadata extensions again for each batch;
                    // a record matching either lookup is treated as already present in the
                    // destination.
                    var (google, upload) = PrepareIdMappings(messagesMetadata, ex => ex.Extensions);
                    // Without overwrite, only records absent from the destination go on, with a
                    // null calendar method that MainSource fills in later.
                    if (!_overwrite.Value)
                    {
                        foreach (var dbMessage in dbMessagesList)
                        {
                            if (google.TryGetValue(dbMessage.ExternalSourceId, out _))
                                _totalSkippedItemsCount.IncrementAndGet();
                            else if (upload.TryGetValue(dbMessage.ExternalSourceId, out _))
                                _totalSkippedItemsCount.IncrementAndGet();
                            else
                                results.Add((dbMessage, new Microsoft.Graph.Message(), null));
                        }
                    }
                    else
                    {
                        // With overwrite, only plain messages that already exist in the
                        // destination, matched by original or previously restored id, go on;
                        // meeting items and missing messages are skipped.
                        var messageResults = dbMessagesList.Select(dbMessage =>
                        {
                            string calendarMethod = GetMessageCalendarMethod(dbMessage);
                            if (calendarMethod == "#microsoft.graph.message" || calendarMethod == string.Empty)
                            {
                                var message = messagesMetadata.FirstOrDefault(d =>
                                    d.Id == dbMessage.ExternalSourceId ||
                                    (dbMessage.NewExternalSourceId != null && d.Id == dbMessage.NewExternalSourceId));
                                if (message == null)
                                {
                                    Logger.Warning("Agent can't overwrite email that doesn't exist: {@messageId}",
                                        dbMessage.NewExternalSourceId ?? dbMessage.ExternalSourceId);
                                    _totalSkippedItemsCount.IncrementAndGet();
                                    // The default tuple has all three fields null and is removed
                                    // by the Where filter below.
                                    return default;
                                }

                                return (dbMessage, new Microsoft.Graph.Message(), calendarMethod);
                            }

                            _totalSkippedItemsCount.IncrementAndGet();
                            return default;
                        });

                        results = messageResults.Where(c => c.Item1 != null || c.Item2 != null || c.Item3 != null)
                            .ToList();
                    }
                    // Reports the batch's skips as a difference: with 4 records of which 3 pass,
                    // one object is skipped, and its size is the batch total minus the size of the
                    // three that passed.
                    FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: dbMessagesList.Count - results.Count,
                        skippedSize: dbMessagesList.Sum(x => x.Size) - results.Sum(x => x.Item1.Size)));
                    return results;
                })
                .SelectMany(x => x);
        }
        /// <summary>
        /// Turns each filtered record into the input tuple of Sender: the record, the target folder
        /// id, the calendar method and the original external source id.
        /// </summary>
        private Source<(ProtectedObjectVersionListRecord, string, string, string), Akka.NotUsed> MainSource(
            CancellationToken token,
            IEnumerable<ProtectedObjectVersionListRecord> includeInRestoreItems,
            IUserCloudTask task,
            MailFolder entryPoint,
            Dictionary<string, MailFolder> restoredSourceContainers,
            List<Microsoft.Graph.Message> messagesMetadata)
        {
            return Source.From(includeInRestoreItems)
               .Via(FilterItemsToRestore(token, task, messagesMetadata))
               .Via(Flow.FromFunction<(ProtectedObjectVersionListRecord, Microsoft.Graph.Message, string), (ProtectedObjectVersionListRecord, string, string, string)>(current =>
               {
                   // Without overwrite the filter left the method null, so it is read from the
                   // record's metadata here; with overwrite the filter's value is reused.
                   var calendarMethod = !_overwrite.Value ? GetMessageCalendarMethod(current.Item1) : current.Item3;
                   // Records from a folder already re-created during this restore go into that
                   // folder. Otherwise they go into the entry point, whose id may be null.
                   var folderToRestore = restoredSourceContainers.FirstOrDefault(p => p.Key == current.Item1.Directory.Guid);
                   var currentEntryPointId = entryPoint?.Id;
                   // A missing key makes FirstOrDefault return the default pair, whose null Key
                   // marks that there was no match.
                   if (folderToRestore.Key != null)
                   {
                       currentEntryPointId = folderToRestore.Value.Id;
                   }

                   return (current.Item1, currentEntryPointId, calendarMethod, current.Item1.ExternalSourceId);
               }));
        }

        /// <summary>
        /// Reads the calendar method from the record's JSON metadata. Missing metadata, a missing
        /// Calendar section or a blank method all give an empty string, which the rest of the code
        /// treats as a plain message.
        /// </summary>
        private string GetMessageCalendarMethod(ProtectedObjectVersionListRecord lastVersion)
        {
            string calendarMethod;
            if (lastVersion.Metadata == null)
            {
                calendarMethod = string.Empty;
            }
            else
            {
                var emailMetadate = JsonConvert.DeserializeObject<EmailMetadate>(lastVersion.Metadata.Value);
                calendarMethod = string.IsNullOrWhiteSpace(emailMetadate.Calendar?.Method)
                    ? string.Empty
                    : emailMetadate.Calendar.Method;
            }

            return calendarMethod;
        }
        #endregion
    }
}
