/*
 * Restores backed-up Exchange calendar events from a stage store into a destination mailbox, using
 * one Akka.NET stream pipeline per call to RestoreItemsAsync. That method fetches the
 * destination's event metadata once. It then runs a source that filters and resolves each item's
 * parent calendar, a counting pre-flow, the restore flow, a success-counting post-flow, and a
 * sink. Items that fail are gathered in a concurrent dictionary keyed by version Guid and replayed
 * through the restore and post-restore flows up to Configuration.Retries times. The restore flow
 * reads each event's JSON from the stage, then creates it (or updates it when overwriting) through
 * the event provider. It writes attendees and oversized attachments through EWS and deletes a
 * half-created event if any step fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Util.Internal;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Metadata;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using FileType = JalveBex.Core.Cloud.Models.ProtectedObjectType;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Restore feature for calendar containers and their events, built on RestoreFeatureBase with
    /// Calendar as container type and Event as item type.
    /// </summary>
    public class ExchangeCalendarsRestoreFeature : RestoreFeatureBase<Calendar, Event>
    {
        private readonly IEWSProvider _ewsProvider;
        private readonly IEventProvider _eventProvider;
        private readonly IProviderBase<Calendar> _providerBase;
        private readonly EventMetadataProvider _eventMetadataProvider;
        /// <summary>
        /// Destination mailbox user: its Id is the user id for every create, update and delete
        /// call, and its Mail appears in the audit log lines.
        /// </summary>
        private readonly User _destinationAccount;

        public ExchangeCalendarsRestoreFeature(
            ILogger logger,
            IPublicCloudRestService cloudRestService,
            IEWSProvider ewsProvider,
            IEventProvider eventProvider,
            IProviderBase<Calendar> providerBase,
            FeatureHelper featureHelper,
            User destinationAccount,
            Configuration configuration,
            ErrorHandler errorHandler,
            TransferTimeHandler transferTimeHandler,
            EventMetadataProvider eventMetadataProvider,
            IStageProvider stageProvider) : base(logger, cloudRestService, providerBase, featureHelper, destinationAccount, errorHandler, configuration, transferTimeHandler, stageProvider)
        {
            _ewsProvider = ewsProvider;
            _eventProvider = eventProvider;
            _eventMetadataProvider = eventMetadataProvider;
            _destinationAccount = destinationAccount;
        }
        
        ///<inheritdoc />
        internal override Lazy<FileType> ContainerType =>
            new Lazy<FileType>(() => FileType.ExcCalendarContainer);
        
        ///<inheritdoc />
        internal override Lazy<string> FeatureName =>
            new Lazy<string>(() => "calendars");
        
        ///<inheritdoc />
        internal override Lazy<FileType> ItemType =>
            new Lazy<FileType>(() => FileType.ExcEvent);

        /// <summary>
        /// Returns an already completed task, as nothing is held between calls; the actor system
        /// and materializer are disposed inside RestoreItemsAsync.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            return new ValueTask();
        }

        /// <summary>
        /// Terminal stage for the retry passes. A success is logged and removed from
        /// itemsToReRestore, which is what lets the retry loop in RestoreItemsAsync stop early. A
        /// failure stays in the dictionary and is retried on the next pass.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord versionDto, string parentCalendarId, string currentMessageDetails, bool isSuccess), Task<Done>> ReRestoreSink(
            IUserCloudTask task,
            string userAccountEmail,
            string destinationAccount,
            ConcurrentDictionary<string, (ProtectedObjectVersionListRecord DbEvent, string parentCalendarId)> itemsToReRestore,
            int retryCount,
            bool showMoveToQueueMessage)
        {
            return Sink.ForEach<(ProtectedObjectVersionListRecord versionDto, string parentCalendarId, string currentMessageDetails, bool isSuccess)>(current =>
            {
                if (current.isSuccess)
                {
                    Logger.Information("{itemType} '{versionGuid}', action '{action}', status 'completed'",
                        ItemType.Value, current
                            .versionDto.Guid,
                        Office365ChangeType.ReRestore);
                    Logger
                        .Information("\t{operation}\t{account}\t{type}\t{@object}", "Restore Completed",
                            userAccountEmail,
                            "Event", current.currentMessageDetails + "\t\tRestored to: " + destinationAccount);
                    // Same key that RestoreSink used with TryAdd, so a success on any pass takes
                    // the item out of the next pass's source.
                    itemsToReRestore.TryRemove(current.versionDto.Guid, out var item);
                }
                else
                {
                    // True on every pass but the last, so an item that may still be retried is
                    // logged only as queued; on the final pass the failure is logged as an audit
                    // "Restore Failed" line plus an error.
                    if (showMoveToQueueMessage)
                    {
                        Logger.Error(
                            "{itemType} '{versionGuid}', action '{action}', status 'failed, moved to queue (#{retryCount})'",
                            ItemType.Value, current.versionDto.Guid, Office365ChangeType.ReRestore, retryCount);
                    }
                    else
                    {
                        Logger
                            .Information("\t{operation}\t{account}\t{type}\t{@object}", "Restore Failed",
                                userAccountEmail,
                                "Event", current.currentMessageDetails + "\t\tRestored to: " + destinationAccount);
                        // The item counts as failed because it is neither restored nor skipped.
                        Logger.Error("{itemType} '{versionGuid}', action '{action}', status 'failed (#{retryCount})'",
                            ItemType.Value, current.versionDto.Guid, Office365ChangeType.ReRestore,
                            retryCount);
                    }
                }
            });
        }
        
        /// <summary>
        /// Decides which backed-up records need restoring. Records are batched (up to 4, or
        /// whatever arrived within one second), and SelectAsync with parallelism 1 handles the
        /// batches one at a time in order. Each batch yields only the records to restore, and skip
        /// counts are reported per batch.
        /// </summary>
        private Flow<ProtectedObjectVersionListRecord, (ProtectedObjectVersionListRecord DbEvent, Event Event), NotUsed>
            FilerItemsToRestore(
                CancellationToken token, IUserCloudTask task, Calendar entryPoint, List<Event> eventsMetadata)
        {

            return Flow
                .Create<ProtectedObjectVersionListRecord>()
                .GroupedWithin(4, TimeSpan.FromSeconds(1))
                .SelectAsync(1,
                    async dbEvents =>
                    {
                        var list = dbEvents.ToList();
                        var result =
                            new List<(ProtectedObjectVersionListRecord DbEvent, Event Event)>();
                        // The two maps are rebuilt from eventsMetadata for every batch; below, the
                        // first is looked up with the raw backup id and the second with the id
                        // converted to EWS form.
                        var (idExtendedPropertiesPairs, idPairs) =
                            PrepareIdMappings(eventsMetadata, ex => ex.Extensions);

                        // Without overwrite, a record found in either map already exists in the
                        // destination and is skipped; every other record goes on to be created.
                        if (!_overwrite.Value)
                        {
                            foreach (var dbEvent in list)
                            {
                                if (idExtendedPropertiesPairs.TryGetValue(dbEvent.ExternalSourceId,
                                    out var metadataEvent))
                                {
                                    _totalSkippedItemsCount.IncrementAndGet();
                                    continue;
                                }

                                // The map holds the ids in the EWS form; the backup kept Graph's.
                                if (idPairs.TryGetValue(EwsConverter.ConvertToEwsIdFormat(dbEvent.ExternalSourceId), out metadataEvent))
                                {
                                    _totalSkippedItemsCount.IncrementAndGet();
                                    continue;
                                }

                                // The Event in the pair is an empty placeholder; only the record
                                // is used downstream.
                                result.Add((dbEvent, new Event()));
                            }
                        }
                        else result = list.Select(dbEvent =>
                        {
                            // LastWriteDate holds milliseconds since the Unix epoch and becomes a
                            // UTC DateTime; Value throws if it is null.
                            var eLMT = DateTimeOffset
                                .FromUnixTimeMilliseconds(dbEvent.LastWriteDate.Value).UtcDateTime;
                            var msgEvent = eventsMetadata
                                .FirstOrDefault(d => d.Id == dbEvent.ExternalSourceId ||
                                                     dbEvent.NewExternalSourceId != null && d.Id == dbEvent.NewExternalSourceId);
                            
                            if (msgEvent == null)
                            {
                                Logger.Warning("Agent can't overwrite a event that doesn't exist: {@eventId}", dbEvent.NewExternalSourceId ?? dbEvent.ExternalSourceId);
                                _totalSkippedItemsCount.IncrementAndGet();
                                return (null, null);
                            }

                            // DateTimeOffset.DateTime drops the offset, and DateTime equality
                            // compares ticks only. If LastModifiedDateTime is null, mLMT is null,
                            // the comparison is unequal, and the event is restored.
                            var mLMT = msgEvent.LastModifiedDateTime?.DateTime;
                            if (eLMT != mLMT)
                            {
                                return (dbEvent, new Event());
                            }

                            _totalSkippedItemsCount.IncrementAndGet();
                            return (null, null);
                        }).Where(c => c.Item1 != null || c.Item2 != null).ToList();

                        // Skips are derived from the batch difference: with sizes 10, 20, 30, 40
                        // and the 20 skipped, skippedObjects is 4 - 3 = 1 and skippedSize is 100 -
                        // 80 = 20.
                        FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: list.Count() - result.Count(),
                            skippedSize: list.Sum(x => x.Size) - result.Sum(x => x.DbEvent.Size)));

                        return result;
                    })
                .SelectMany(a => a);
        }
        
        /// <summary>
        /// Restores one event per element and emits its outcome instead of failing the stream,
        /// unless a cancelling or task-interrupting exception is rethrown. The send flow is wrapped
        /// by FlowHelpers.Balancer with Configuration.ConcurrencySize. The single-port Broadcast
        /// and Merge only expose its ends as this flow's inlet and outlet. The same flow value is
        /// run again for each retry pass.
        /// </summary>
        internal Flow<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId), (ProtectedObjectVersionListRecord dbEvent, string parentCalendarId, string messageDetails, bool isSuccess)
            , NotUsed> RestoreFlow(IUserCloudTask task, string userId, Calendar entryPoint)
        {
                return Flow.FromGraph(GraphDsl.Create(builder =>
                {
                    var balancer = builder.Add(new Broadcast<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId)>(1));
                    var merge = builder.Add(new Merge<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId, string messageDetails, bool isSuccess)>(1));

                    var send = Flow
                        .Create<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId)>()
                        .SelectAsync(1, async current =>
                        {
                            // Set only after every step below succeeds; it becomes isSuccess and
                            // tells the finally block whether a created event must be deleted.
                            var restored = false;
                            var orginalEvent = new Event();
                            var eventEWS = new Event();
                            Event newEvent = null;
                            var eventDetails = string.Empty;

                            try
                            {
                                //Read event from the stage
                                await using var stream = await StageProvider
                                    .GetReadStreamAsync(new GuidStreamParameters(current.dbEvent.ParentGuid,
                                            current.dbEvent.Guid)
                                        , task.CancellationSource.Token);
                                // Size of the staged JSON, reported as progress once the event is
                                // restored.
                                var fileSize = stream.Length;

                                orginalEvent = SerializationHelper.JsonStreamToObject<Event>(stream);
                                // eventEWS is a deep copy made by a JSON round-trip before
                                // attachments are removed and attendee addresses blanked, so it
                                // keeps the original attendees for the EWS update.
                                orginalEvent.AdditionalData = null;
                                eventEWS =
                                    SerializationHelper.JsonStreamToObject<Event>(
                                        SerializationHelper.ObjectToJsonStream(orginalEvent));

                                // Start time parsed as UTC when it carries no offset, plus the
                                // subject or "<empty subject>"; used only in the audit log lines
                                // and left empty if an earlier step throws.
                                eventDetails =
                                    $"{DateTimeOffset.Parse(orginalEvent.Start.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal)}\t{(string.IsNullOrEmpty(orginalEvent.Subject) ? "<empty subject>" : orginalEvent.Subject)}";

                                //Workaround for errors when creating Calendar event with attachments
                                //A single file cannot be larger than 4 MB (4,194,304 bytes)
                                var attachments = new Attachment[] { };

                                // Attachments are moved out so the event is created or updated
                                // without them; they are added one by one after the event exists.
                                if (orginalEvent.Attachments != null)
                                {
                                    attachments = new Attachment[orginalEvent.Attachments.Count];
                                    orginalEvent.Attachments.CopyTo(attachments, 0);
                                    orginalEvent.Attachments.Clear();
                                }

                                // Attendees with an address are blanked on the event sent through
                                // the event provider; the real attendees are written afterwards
                                // from eventEWS.
                                orginalEvent.Attendees.Where(c => !string.IsNullOrEmpty(c.EmailAddress.Address))
                                    .ForEach(c =>
                                    {
                                        c.EmailAddress.Name = string.Empty;
                                        c.EmailAddress.Address = string.Empty;
                                    });

                                var createEventProperties = new Dictionary<string, object>
                                    { ["event"] = orginalEvent };

                                // Create path: makes a new event in the parent calendar, stores
                                // the original id on it through SetAdditionalDataAsync, and
                                // records the new id against the backup record.
                                if (!_overwrite.Value)
                                {
                                    newEvent = await _eventProvider.CreateAsync(userId, current.parentCalendarId,
                                        null,
                                        createEventProperties, task.CancellationSource.Token);
                                    await _eventProvider.SetAdditionalDataAsync(userId, newEvent.Id,
                                        orginalEvent.Id);

                                    // Update item external source id to complete event move
                                    await UpdateObjectNewExternalSourceId(entryPoint,
                                        newEvent.Id, current.dbEvent.ParentGuid, task);
                                }
                                else
                                {
                                    // Overwrite path: updates the event at the id recorded by an
                                    // earlier restore, falling back to the original id, then
                                    // clears its attachments through EWS before the loop below
                                    // adds the backed-up ones.
                                    newEvent = await _eventProvider.UpdateEventAsync(userId, current.parentCalendarId,
                                        current.dbEvent.NewExternalSourceId ?? orginalEvent.Id, orginalEvent,
                                        task.CancellationSource.Token);
                                    await _ewsProvider.DeleteAttachmentsAsync(newEvent.Id);
                                }

                                // Runs only if some original attendee had an address; the copy is
                                // given the new event's id so EWS updates the restored event.
                                if (eventEWS
                                    .Attendees.Any(c => !string.IsNullOrEmpty(c.EmailAddress.Address)))
                                {
                                    eventEWS.Id = newEvent.Id;
                                    await _ewsProvider.UpdateEventAttendeesAsync(eventEWS);
                                }

                                foreach (var attachment in attachments)
                                {
                                    // 4194304 bytes is 4 MiB: smaller attachments go through the
                                    // event provider, and larger ones go through EWS with the
                                    // event id converted to EWS form.
                                    if (attachment.Size < 4194304)
                                    {
                                        await _eventProvider.CreateAttachmentAsync(userId, newEvent.Id, attachment,
                                            task.CancellationSource.Token);
                                    }
                                    else
                                    {
                                        var id = EwsConverter.ConvertToEwsIdFormat(newEvent.Id);
                                        _ewsProvider.AddEventAttachment(id, attachment as FileAttachment);
                                    }
                                }
                                
                                // Reached only when no step threw, so a partially restored event
                                // is never reported as a success.
                                restored = true;
                                FeatureHelper.SetProgress(task, fileSize);
                            }
                            catch (OperationCanceledException)
                            {
                                //If this is the catch exception, all further new requests must be canceled and fed to the EmptyQueue
                                throw;
                            }
                            catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
                            {
                                //If this is the catch exception, all further new requests must be canceled and fed to the EmptyQueue
                                throw;
                            }
                            catch (Exception e)
                            {
                                // The error is stored per version Guid and cleared again by
                                // PostRestoreFlow if a later pass succeeds; the element then flows
                                // on with isSuccess false, and the sinks queue or report it.
                                Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeCalendarsRestoreFeature), nameof(RestoreFlow));
                                ErrorHandler.SetError(current.dbEvent.Guid, e);

                                // Extra warning when the save conflict came before any event was
                                // created or updated.
                                if (e is ServiceException se && se.Error.Code == "ConcurrentItemSave" && newEvent == null)
                                {
                                    Logger.Warning("Could not restore event {guidVersion}. The event value is empty.", current.dbEvent.Guid);
                                }

                                // cleanup attachments of the failing event (messages snapshot from events snapshots)
                                try
                                {
                                    // Cleanup of an event already created or updated; its own
                                    // failure is logged only, so the original failure still yields
                                    // an unsuccessful result.
                                    if (newEvent != null)
                                        await _eventProvider.CleanupAsync(userId, current.parentCalendarId,
                                            newEvent);
                                }
                                catch (Exception cleanupException)
                                {
                                    Logger.ErrorWithSource(cleanupException, "has thrown an exception", nameof(ExchangeCalendarsRestoreFeature), nameof(RestoreFlow));
                                }
                            }
                            finally
                            {
                                try
                                {
                                    // In create mode, a created event that was not fully restored
                                    // is deleted so that a retry, which creates it again, leaves
                                    // no duplicate; failures here are swallowed.
                                    if (newEvent != null && restored == false && !_overwrite.Value)
                                        await _eventProvider.DeleteAsync(userId, current.parentCalendarId,
                                            newEvent.Id, token: task.CancellationSource.Token);
                                }
                                catch
                                {
                                    // ignored
                                }

                                // Runs on every path, including rethrown exceptions, to release
                                // the staged stream for this version.
                                StageProvider.FinishWithStream(current.dbEvent.Guid);
                            }

                            return (current.dbEvent, current.parentCalendarId, eventDetails,
                                isSuccess: restored);
                        });

                    // Wires the input through the balanced send flow to the merged output.
                    builder.From(balancer).Via(FlowHelpers.Balancer(send, Configuration.ConcurrencySize)).To(merge);

                    return new FlowShape<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId),
                        (ProtectedObjectVersionListRecord versionDto, string parentCalendarId,
                            string currentMessageDetails, bool isSuccess)>(balancer.In, merge.Out);

                }));
        }
        
        /// <summary>
        /// Restores one container's items in a private actor system that is disposed when the call
        /// ends. includeInRestoreItems is enumerated once for the metadata and again by the source,
        /// so it must be re-enumerable with the same content.
        /// </summary>
        internal override async Task RestoreItemsAsync(IUserCloudTask task,
            IEnumerable<ProtectedObjectVersionListRecord> includeInRestoreItems, Calendar entryPoint,
            Dictionary<string, Calendar> restoredSourceContainers, Calendar currentCalendar,
            Dictionary<string, object> additionalData = null)
        {
            using (var system = ActorSystem.Create("system", ActorConfiguration))
            using (var materializer = system.Materializer())
            {
                var eventsMetadata = await _eventMetadataProvider.GetMetadataAsync(includeInRestoreItems.ToList(),
                    entryPoint, currentCalendar, _destinationAccount, task.UserEmail, task.CancellationSource.Token);
                // Keyed by version Guid: RestoreSink adds failures to it and ReRestoreSink removes
                // successes.
                var itemsToReRestore = new ConcurrentDictionary<string, (ProtectedObjectVersionListRecord DbEvent, string parentCalendarId)>();
                var source = RestoreSource(task.CancellationSource.Token, includeInRestoreItems, task, entryPoint,
                    restoredSourceContainers, eventsMetadata);
                var preRestoreFlow = PreRestoreFlow();
                var restoreFlow = RestoreFlow(task, _destinationAccount.Id, entryPoint);
                var postRestoreFlow = PostRestoreFlow(task);
                var sink = RestoreSink(itemsToReRestore, task.UserEmail, _destinationAccount.Mail);
                
                // First pass over all items; it completes once every element has reached the sink.
                await source.Via(preRestoreFlow).Via(restoreFlow).Via(postRestoreFlow).RunWith(sink,materializer);

                var retry = 0;
                // retry is incremented before the check, so with Retries = 3 there are passes 1, 2
                // and 3 at most, and with Retries = 0 there are none; the loop stops early once
                // the dictionary is empty.
                while (++retry <= Configuration.Retries && itemsToReRestore.Any())
                {
                    // ConcurrentDictionary.Values returns a snapshot, so removals made by
                    // ReRestoreSink during the pass do not affect the items being replayed.
                    var retrySource = Source.From(itemsToReRestore.Values);
                    // False on the last pass, which switches ReRestoreSink to final failure
                    // logging.
                    var showMoveToQueueMessage = retry < Configuration.Retries;
                    var retryResendSink =
                        ReRestoreSink(task, task.UserEmail, _destinationAccount.Mail, itemsToReRestore,
                            retry, showMoveToQueueMessage);

                    // Retries bypass the source filter and PreRestoreFlow, so items are neither
                    // filtered again nor counted as processed twice.
                    await retrySource.Via(restoreFlow).Via(postRestoreFlow).RunWith(retryResendSink, materializer);
                }
            }
        }

        /// <summary>
        /// Counts each item entering the restore once; only the first pass goes through it.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId), (ProtectedObjectVersionListRecord dbEvent, string parentCalendarId), NotUsed>
            PreRestoreFlow()
        {
            return Flow
                .Create<(ProtectedObjectVersionListRecord versionDto, string parentCalendarId)>()
                .Select(current =>
                {
                    _totalProcessedItemsCount.IncrementAndGet();

                    return current;
                });
        }
        
        /// <summary>
        /// On success, bumps the success counter, clears the error recorded for the Guid and
        /// reports one successful object; failures pass through unchanged for the sink to handle.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord versionDto, string parentCalendarId, string currentMessageDetails, bool isSuccess), (ProtectedObjectVersionListRecord versionDto, string parentCalendarId, string currentMessageDetails, bool isSuccess), NotUsed>
            PostRestoreFlow(IUserCloudTask task)
        {
            return Flow
                .Create<(ProtectedObjectVersionListRecord versionDto, string parentCalendarId, string currentMessageDetails, bool isSuccess)>()
                .Select(current =>
                {
                    if (current.isSuccess)
                    {
                        _successItemsCount.IncrementAndGet();
                        ErrorHandler.ClearError(current.versionDto.Guid);

                        FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulObjects: 1));
                    }

                    return current;
                });
        }
        
        /// <summary>
        /// Terminal stage for the first pass: successes are logged, failures are queued in
        /// itemsToReRestore; TryAdd keeps the first entry if a Guid repeats.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord versionDto, string parentCalendarId, string currentMessageDetails, bool isSuccess), Task<Done>> RestoreSink(
            ConcurrentDictionary<string, (ProtectedObjectVersionListRecord DbEvent, string parentCalendarId)> itemsToReRestore, string userAccountEmail,
            string destinationAccount)
        {
            return Sink.ForEach<(ProtectedObjectVersionListRecord versionDto, string parentCalendarId, string currentMessageDetails, bool isSuccess)>(current =>
            {
                if (current.isSuccess)
                {
                    Logger.Information("{itemType} '{versionGuid}', action '{action}', status 'completed'",
                        ItemType.Value, current
                            .versionDto.Guid,
                        Office365ChangeType.Restore);
                    Logger
                        .Information("\t{operation}\t{account}\t{type}\t{@object}", "Restore Completed",
                            userAccountEmail,
                            "Event", current.currentMessageDetails + "\t\tRestored to: " + destinationAccount);
                }
                else
                {
                    Logger.Warning(
                        "{itemType} '{versionGuid}', action '{action}', status 'failed, moved to queue'",
                        ItemType.Value, current.versionDto.Guid, Office365ChangeType.Restore);
                    itemsToReRestore.TryAdd(current.versionDto.Guid, (current.versionDto, current.parentCalendarId));
                }
            });
        }
        
        /// <summary>
        /// Builds the first-pass source. It filters records, then resolves each one's parent
        /// calendar: the default calendar's id when set, otherwise the calendar mapped from the
        /// record's directory Guid. Records left without a calendar id are logged as failed and
        /// dropped.
        /// </summary>
        internal Source<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId), NotUsed> RestoreSource(
            CancellationToken token, IEnumerable<ProtectedObjectVersionListRecord> items, IUserCloudTask task,
            Calendar defaultCalendar, Dictionary<string, Calendar> directoryGuidAndCorrespondingCalendarPairs, List<Event> eventsMetadata)
        {
            return Source
                .From(items)
                .Via(FilerItemsToRestore(token, task, defaultCalendar, eventsMetadata))
                .Via(Flow.FromFunction<(ProtectedObjectVersionListRecord dbEvent, Event Event), (ProtectedObjectVersionListRecord dbEvent, string parentCalendarId)>(current =>
                {
                    // Checked per element; the exception ends the source through
                    // RecoverWithRetries below instead of failing the whole stream.
                    token.ThrowIfCancellationRequested();

                    var calendarId = defaultCalendar?.Id;
                    if (string.IsNullOrWhiteSpace(calendarId) &&
                        directoryGuidAndCorrespondingCalendarPairs.TryGetValue(current.dbEvent.Directory.Guid,
                            out var calendar) && calendar != null)
                    {
                        calendarId = calendar.Id;
                    }

                    return (current.dbEvent, calendarId);
                }))
                .Where(current =>
                {
                    // Dropped records never reach PreRestoreFlow, so they count as neither
                    // processed nor skipped.
                    if (string.IsNullOrWhiteSpace(current.parentCalendarId))
                    {
                        Logger.Error(
                            "{@itemType} '{@versionGuid}', action '{@action}', status 'failed'. Parent's calendar does not exists",
                            ItemType.Value, current.dbEvent.Guid, Office365ChangeType.Restore);

                        return false;
                    }

                    return true;
                })
                .RecoverWithRetries(
                    exception => Source
                        .Empty<(ProtectedObjectVersionListRecord dbEvent, string parentCalendarId)>(), 1);
        }

    }
}
