/*
 * Restores backed-up Exchange contacts into a destination mailbox through an Akka.NET stream
 * pipeline. RestoreSourceContainersAsync yields pairs of backup container Guid and destination
 * folder: the entry point, an existing folder with the same name, or a newly created one.
 * RestoreItemsAsync looks destinations up by a record's directory Guid in a dictionary of that
 * shape. It then streams each contact version through filtering, conversion from its JSON
 * metadata, an Add-or-Update decision taken from the overwrite setting, and the provider call in
 * Sender. Failures are queued by version Guid in a shared concurrent dictionary and re-run through
 * the same restore and post-restore stages up to Configuration.Retries times, with each success
 * removed from the queue. Progress counters and per-item errors in ErrorHandler are updated along
 * the way.
 */
namespace JalveBex.Core.Office365.Features
{
    #region Using

    using Akka.Actor;
    using Akka.Streams;
    using Akka.Streams.Dsl;
    using JalveBex.Core.DTO;
    using JalveBex.Core.Infrastructure.Diagnostics;
    using JalveBex.Core.Infrastructure.Helpers;
    using JalveBex.Core.Selridor.DTO;
    using JalveBex.Core.Selridor.DTO.Request;
    using JalveBex.Core.Office365.DTO.SelridorRest.Contact;
    using JalveBex.Core.Office365.Enums;
    using JalveBex.Core.Office365.Infrastructure.Converters;
    using JalveBex.Core.Office365.Infrastructure.Handlers;
    using JalveBex.Core.Office365.Mappers;
    using JalveBex.Core.Office365.Providers;
    using JalveBex.Core.Office365.Providers.Metadata;
    using JalveBex.Core.Office365.Providers.StageProviders;
    using JalveBex.Core.Services.Api;
    using JalveBex.Core.Tasks;
    using Microsoft.Graph;
    using Newtonsoft.Json;
    using Serilog;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using FileType = JalveBex.Core.Cloud.Models.ProtectedObjectType;

    #endregion Using

    /// <summary>
    /// Contact restore built on RestoreFeatureBase, typed to ContactFolder containers and Contact
    /// items. Members used but not declared here, such as _overwrite, _rootPath, the item counters,
    /// Logger, ErrorHandler, FeatureHelper and Configuration, are inherited.
    /// </summary>
    public class ExchangeContactsRestoreFeature : RestoreFeatureBase<ContactFolder, Contact>
    {
        #region Private Members

        /// <summary>
        /// Makes the per-contact add and update calls and the follow-up calls after an add, all in
        /// Sender.
        /// </summary>
        private readonly IContactProvider _contactProvider;
        /// <summary>
        /// Folder operations against the destination mailbox: reading the default contact folder,
        /// listing existing folders and creating missing ones in RestoreSourceContainersAsync. The
        /// same instance is also handed to the base constructor.
        /// </summary>
        private readonly IProviderBase<ContactFolder> _providerBase;
        /// <summary>
        /// Supplies the contact list that FilterItemsToRestore compares backup records against when
        /// it decides which records to skip.
        /// </summary>
        private readonly ContactMetadataProvider _contactMetadataProvider;
        /// <summary>
        /// Target mailbox. Its Id addresses every provider call, and its Mail appears in the
        /// completion and failure summary log lines.
        /// </summary>
        private readonly User _destinationAccount;

        #endregion Private Members

        #region Ctor

        /// <summary>
        /// Passes the shared dependencies to the base and keeps its own references to the providers
        /// and destination account that this class uses directly.
        /// </summary>
        public ExchangeContactsRestoreFeature(ILogger logger,
                                              IPublicCloudRestService cloudRestService,
                                              IContactProvider contactProvider,
                                              IProviderBase<ContactFolder> providerBase,
                                              FeatureHelper featureHelper,
                                              User destinationAccount,
                                              ErrorHandler errorHandler,
                                              Configuration configuration,
                                              TransferTimeHandler transferTimeHandler,
                                              ContactMetadataProvider contactMetadataProvider,
                                              IStageProvider stageProvider)
            : base(logger, cloudRestService, providerBase, featureHelper, destinationAccount, errorHandler, configuration, transferTimeHandler, stageProvider)
        {
            _contactProvider = contactProvider;
            _contactMetadataProvider = contactMetadataProvider;
            _providerBase = providerBase;
            _destinationAccount = destinationAccount;
        }

        #endregion Ctor

        #region Overrides

        /// <summary>
        /// Type that a record's Directory must have for RestoreItemsAsync to treat the record as a
        /// contact; anything else is counted as skipped there.
        /// </summary>
        internal override Lazy<FileType> ContainerType => new Lazy<FileType>(FileType.DIRECTORY);

        internal override Lazy<string> FeatureName => new Lazy<string>("contacts");

        internal override Lazy<FileType> ItemType => new Lazy<FileType>(FileType.CONTACT_V2);

        /// <summary>
        /// Nothing is held to release here: the actor system and materializer are created inside
        /// each RestoreItemsAsync call and are disposed when it returns.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            return new ValueTask();
        }

        /// <summary>
        /// Decides what Sender does with each converted contact. A failed conversion becomes
        /// Unknown with the flag false, and Sender then passes the item straight through as a
        /// failure. Otherwise the overwrite setting picks Update when true and Add when false. Any
        /// exception is logged and recorded against the version Guid, so only that item fails and
        /// the stream keeps running.
        /// </summary>
        internal Flow<(ProtectedObjectVersionListRecord Data, Contact Contact, long? SourceContactLength, bool IsSuccess),
                              (ProtectedObjectVersionListRecord Data, Contact Contact, Office365ChangeType Action, long? SourceContactLength, bool Continue), NotUsed>
            ActionDecorator(string userId) => Flow.Create<(ProtectedObjectVersionListRecord Data, Contact Contact, long? SourceContactLength, bool IsSuccess)>()
                                                  .Select(current =>
                                                  {
                                                      try
                                                      {
                                                          // The element named IsSuccess lands in the Continue
                                                          // slot of the output type, because tuple conversion
                                                          // goes by position and not by name.
                                                          if (!current.IsSuccess) return (Data: current.Data, Contact: current.Contact, Action: Office365ChangeType.Unknown, SourceContactLength: current.SourceContactLength, IsSuccess: false);

                                                          // With overwrite on, FilterItemsToRestore keeps only
                                                          // records that matched an existing contact, so those
                                                          // records are updated in place; without it, each
                                                          // kept record is added as a new contact.
                                                          var action = _overwrite.Value ? Office365ChangeType.Update : Office365ChangeType.Add;

                                                          return (Data: current.Data, Contact: current.Contact, Action: action, SourceContactLength: current.SourceContactLength, IsSuccess: true);
                                                      }
                                                      catch (Exception ex)
                                                      {
                                                          // Errors here are recorded per version Guid, so
                                                          // PostRestoreFlow can clear them if a later retry of
                                                          // the same item succeeds.
                                                          Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsRestoreFeature), nameof(ActionDecorator));
                                                          ErrorHandler.SetError(current.Data.Guid, ex);
                                                          return (Data: current.Data, Contact: current.Contact, Action: Office365ChangeType.Unknown, SourceContactLength: current.SourceContactLength, IsSuccess: false);
                                                      }
                                                  })
                                                  .Named("actionDecorator");

        /// <summary>
        /// Builds the Contact to send from a record's stored JSON metadata. SelectAsync with
        /// parallelism 1 handles one record at a time within this flow and emits results in input
        /// order.
        /// </summary>
        internal Flow<(ProtectedObjectVersionListRecord Data, string Destination),
                              (ProtectedObjectVersionListRecord Data, Contact Contact, long? SourceContactLength, bool IsSuccess), NotUsed>
            Converter(IUserCloudTask task) => Flow.Create<(ProtectedObjectVersionListRecord Data, string Destination)>()
                                                     .SelectAsync(1, async current =>
                                                     {
                                                         // ParentFolderId is set before parsing so that even
                                                         // a failed conversion carries its destination.
                                                         // Sender returns that value as Destination, and
                                                         // RestoreSink stores it in the retry queue.
                                                         var restoredContact = new Contact
                                                         {
                                                             ParentFolderId = current.Destination
                                                         };

                                                         try
                                                         {
                                                             // The contact's fields are the metadata of its version
                                                             // (the staged vCard is for reading); their length
                                                             // becomes the processed size reported by Sender.
                                                             var metadata = current.Data.Metadata?.Value ?? throw new InvalidOperationException($"Missing metadata of contact '{current.Data.Guid}'");

                                                             // The length is counted in characters of the JSON
                                                             // string. For example, a 512-character metadata
                                                             // string is later reported by Sender as a transfer
                                                             // size of 512.
                                                             var sourceContactLength = (long)metadata.Length;

                                                             // The mapper fills restoredContact in place from the
                                                             // deserialized metadata, including whatever Id it
                                                             // carries, which Update uses when the record has no
                                                             // NewExternalSourceId.
                                                             ContactMapper.Map(JsonConvert.DeserializeObject<ContactMetadata>(metadata), restoredContact);

                                                             // Set again after mapping so that the folder chosen
                                                             // for this run replaces any ParentFolderId the
                                                             // mapper may have written.
                                                             restoredContact.ParentFolderId = current.Destination;

                                                             return (current.Data, restoredContact, sourceContactLength, IsSuccess: true);
                                                         }
                                                         catch (OperationCanceledException)
                                                         {
                                                             // Cancellation is rethrown so the stream fails and
                                                             // the awaited run ends, instead of every remaining
                                                             // item being marked as a separate failure.
                                                             throw;
                                                         }
                                                         catch (Exception ex)
                                                         {
                                                             // Any other error, including missing metadata or
                                                             // invalid JSON, is recorded against the version
                                                             // Guid. The item then continues as a failure with no
                                                             // length, so it reaches the retry queue.
                                                             Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsRestoreFeature), nameof(Converter));
                                                             ErrorHandler.SetError(current.Data.Guid, ex);
                                                             return (current.Data, restoredContact, SourceContactLength: default(long?), IsSuccess: false);
                                                         }
                                                     })
                                                     .Named("converter");

        /// <summary>
        /// Sink for each retry round. A success is logged and removed from the shared queue, so the
        /// next round re-sends only the items that still fail. A failure stays queued and is logged
        /// as moved back to the queue, or, when showMoveToQueueMessage is false on the last round,
        /// as the final failure with a Restore Failed summary line.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord Data, string Destination, string NameOrSubject, bool IsSuccess), Task<Done>> ReRestoreSink(IUserCloudTask task,
                                                                                                                                            ConcurrentDictionary<string, (ProtectedObjectVersionListRecord Data, string Destination)> itemsToRestore,
                                                                                                                                            int retryCount,
                                                                                                                                            bool showMoveToQueueMessage,
                                                                                                                                            string userAccountEmail,
                                                                                                                                            string destinationAccount) => Sink.ForEach<(ProtectedObjectVersionListRecord Data, string Destination, string NameOrSubject, bool IsSuccess)>(current =>
                                                                                                                                            {
                                                                                                                                                if (current.IsSuccess)
                                                                                                                                                {
                                                                                                                                                    Logger.Information("Contact '{versionGuid}', action '{action}', status 'completed'", current.Data.Guid, Office365ChangeType.ReRestore);
                                                                                                                                                    Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Restore Completed", userAccountEmail, "Contact", $"{current.NameOrSubject}\t\tRestored to: {destinationAccount}");

                                                                                                                                                    // Removing by version Guid is what shrinks the next
                                                                                                                                                    // round's source; the loop in RestoreItemsAsync
                                                                                                                                                    // stops early once the dictionary is empty.
                                                                                                                                                    itemsToRestore.TryRemove(current.Data.Guid, out _);
                                                                                                                                                }
                                                                                                                                                else if (showMoveToQueueMessage)
                                                                                                                                                {
                                                                                                                                                    // The item stays in itemsToRestore, so the next
                                                                                                                                                    // round picks it up again.
                                                                                                                                                    Logger.Error("Contact '{versionGuid}', action '{action}', status 'failed, moved to queue (#{retryCount})'", current.Data.Guid, Office365ChangeType.ReRestore, retryCount);
                                                                                                                                                }
                                                                                                                                                else
                                                                                                                                                {
                                                                                                                                                    Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Restore Failed", userAccountEmail, "Contact", $"{current.NameOrSubject}\t\tRestored to: {destinationAccount}");

                                                                                                                                                    Logger.Error("Contact '{versionGuid}', action '{action}', status 'failed (#{retryCount})'", current.Data.Guid, Office365ChangeType.ReRestore, retryCount);
                                                                                                                                                    // This is the final failure; the item counts as
                                                                                                                                                    // failed because it is neither restored nor skipped.
                                                                                                                                                }
                                                                                                                                            });

        /// <summary>
        /// Chains Converter, ActionDecorator and Sender into one flow that takes (record,
        /// destination) and emits (record, destination, contact text, success). The one-port
        /// Broadcast and Merge only give the graph a single inlet and outlet for the FlowShape.
        /// Each stage is wrapped by FlowHelpers.Balancer with Configuration.ConcurrencySize and
        /// marked Async, which puts it behind its own asynchronous boundary so the stages can work
        /// on different items at the same time.
        /// </summary>
        internal Flow<(ProtectedObjectVersionListRecord Data, string Destination),
                              (ProtectedObjectVersionListRecord Data, string Destination, string NameOrSubject, bool IsSuccess), NotUsed>
            RestoreFlow(IUserCloudTask task, string userId, ContactFolder entryPoint) => Flow.FromGraph(
                                                                    GraphDsl.Create(builder =>
                                                                    {
                                                                        var broadcast = builder.Add(new Broadcast<(ProtectedObjectVersionListRecord Data, string Destination)>(1));

                                                                        var merge = builder.Add(new Merge<(ProtectedObjectVersionListRecord Data, string Destination, string NameOrSubject, bool IsSuccess)>(1));

                                                                        var convert = Converter(task);

                                                                        var actions = ActionDecorator(userId);

                                                                        var send = Sender(task, userId, entryPoint);

                                                                        builder.From(broadcast)
                                                                            .Via(FlowHelpers.Balancer(convert, Configuration.ConcurrencySize).Async())
                                                                            .Via(FlowHelpers.Balancer(actions, Configuration.ConcurrencySize).Async())
                                                                            .Via(FlowHelpers.Balancer(send, Configuration.ConcurrencySize).Async())
                                                                            .To(merge);

                                                                        return new FlowShape<(ProtectedObjectVersionListRecord Data, string Destination), (ProtectedObjectVersionListRecord Data, string Destination, string NameOrSubject, bool IsSuccess)>(broadcast.In, merge.Out);
                                                                    }));

        /// <summary>
        /// Runs one full restore of the given records. It drops records that are not contacts,
        /// loads the contact list once for the skip decisions, and streams every remaining record
        /// once. It then retries the failures. When entryPoint is null, destinations come from
        /// restoredSourceContainers by directory Guid; a record whose directory has no usable
        /// folder is dropped with an error in RestoreSource.
        /// </summary>
        internal override async Task RestoreItemsAsync(IUserCloudTask task,
                                                       IEnumerable<ProtectedObjectVersionListRecord> includeInRestoreItems,
                                                       ContactFolder entryPoint,
                                                       Dictionary<string, ContactFolder> restoredSourceContainers,
                                                       ContactFolder currentFolder,
                                                       Dictionary<string, object> additionalData = null)
        {
            // A fresh actor system hosts the streams of this call. It and its materializer are
            // disposed when the method returns, after all retry rounds have used them.
            using var system = ActorSystem.Create("system", ActorConfiguration);
            using var materializer = system.Materializer();

            // Only contacts are restored here; what else the selected containers hold (the contact
            // lists) counts as skipped.
            var notContacts = includeInRestoreItems.Where(i => i.Directory?.Type != ContainerType.Value).ToList();
            // Records with a null Directory also land here, because a null type never equals the
            // container type.
            if (notContacts.Count > 0)
            {
                FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: notContacts.Count));
                // ToList fixes the filtered sequence so the metadata call and RestoreSource
                // enumerate the same items without filtering them again.
                includeInRestoreItems = includeInRestoreItems.Except(notContacts).ToList();
            }

            // This contact list is fetched once for the whole run and passed to
            // FilterItemsToRestore, which checks every record's ids against it.
            var metadata = await _contactMetadataProvider.GetMetadataAsync(includeInRestoreItems.ToList(), entryPoint, currentFolder, _destinationAccount, task.UserEmail, task.CancellationSource.Token);

            // Failure queue keyed by version Guid: RestoreSink adds to it in the first pass and
            // ReRestoreSink removes successes in each retry round.
            var itemsToReRestore = new ConcurrentDictionary<string, (ProtectedObjectVersionListRecord Data, string Destination)>();

            var restoreSource = RestoreSource(task.CancellationSource.Token, includeInRestoreItems, task, entryPoint, restoredSourceContainers, metadata);

            var prerestore = PreRestoreFlow();

            // The restore and post-restore flows are reusable blueprints that are materialized
            // again in each retry round. The pre-restore flow is used only in the first pass, so
            // _totalProcessedItemsCount counts each item once however many attempts it takes.
            var restore = RestoreFlow(task, _destinationAccount.Id, entryPoint);

            var postrestore = PostRestoreFlow(task);

            var runn = RestoreSink(itemsToReRestore, userAccountEmail: task.UserEmail, destinationAccount: _destinationAccount.Mail);

            // The first pass covers every item that survives filtering; each failure ends up in
            // itemsToReRestore.
            await restoreSource
                .Via(prerestore)
                .Via(restore)
                .Via(postrestore)
                .RunWith(runn, materializer);

            // Retry rounds run while attempts remain and items are still queued. With Retries = 3,
            // rounds 1 and 2 log a failure as moved back to the queue and round 3 logs it as
            // final. With Retries = 0, no round runs and failures stay as the first pass left
            // them.
            for (var retry = 1; retry <= Configuration.Retries && itemsToReRestore.Any(); retry++)
            {
                // ConcurrentDictionary.Values returns a snapshot, so ReRestoreSink removing
                // entries during the round does not disturb this source.
                var retrySource = Source.From(itemsToReRestore.Values);
                // Only the last round passes false, which switches ReRestoreSink to its
                // final-failure logging.
                var show_message_move = retry < Configuration.Retries;

                var sink = ReRestoreSink(task, itemsToReRestore, retry, show_message_move, userAccountEmail: task.UserEmail, destinationAccount: _destinationAccount.Mail);

                await retrySource
                    .Via(restore)
                    .Via(postrestore)
                    .RunWith(sink, materializer);
            }
        }

        /// <summary>
        /// Counts every item that reaches the restore stage, after source filtering and before its
        /// first attempt.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord Data, string Destination),
                             (ProtectedObjectVersionListRecord Data, string Destination), NotUsed>
            PreRestoreFlow() => Flow.Create<(ProtectedObjectVersionListRecord Data, string Destination)>()
                                    .Select(current =>
                                    {
                                        _totalProcessedItemsCount.IncrementAndGet();

                                        return current;
                                    });

        /// <summary>
        /// Records successful attempts and is shared by the first pass and every retry round.
        /// Clearing the error matters on retries: an error recorded by Converter, ActionDecorator
        /// or Sender during an earlier failed attempt is removed once the item succeeds. Failures
        /// pass through unchanged for the sink to queue or report.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord Data, string Destination, string ContactDetails, bool IsSuccess),
                             (ProtectedObjectVersionListRecord Data, string Destination, string ContactDetails, bool IsSuccess), NotUsed>
            PostRestoreFlow(IUserCloudTask task) => Flow.Create<(ProtectedObjectVersionListRecord Data, string Destination, string ContactDetails, bool IsSuccess)>()
                                                         .Select(current =>
                                                         {
                                                             if (current.IsSuccess)
                                                             {
                                                                 _successItemsCount.IncrementAndGet();
                                                                 ErrorHandler.ClearError(current.Data.Guid);
                                                                 // Each success adds exactly one successful object,
                                                                 // whichever attempt produced it.
                                                                 FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulObjects: 1));
                                                             }

                                                             return current;
                                                         });

        /// <summary>
        /// First-pass sink. A success is logged with the contact text and the destination mailbox.
        /// A failure is logged and queued for the retry rounds together with its record and
        /// destination folder.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord Data, string Destination, string NameOrSubject, bool IsSuccess),
                            Task<Done>> RestoreSink(ConcurrentDictionary<string, (ProtectedObjectVersionListRecord Data, string Destination)> itemsToReRestore,
                                              string userAccountEmail,
                                              string destinationAccount) => Sink.ForEach<(ProtectedObjectVersionListRecord Data, string Destination, string ContactDetails, bool IsSuccess)>(current =>
                                              {
                                                  if (current.IsSuccess)
                                                  {
                                                      Logger.Information("Contact '{versionGuid}', action '{action}', status 'completed'", current.Data.Guid, Office365ChangeType.Restore);
                                                      Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Restore Completed", userAccountEmail, "Contact", $"{current.ContactDetails}\t\tRestored to: {destinationAccount}");
                                                  }
                                                  else
                                                  {
                                                      Logger.Information("Contact '{versionGuid}', action '{action}', status 'failed, moved to queue'", current.Data.Guid, Office365ChangeType.Restore);
                                                      // TryAdd keeps the first entry for a Guid, so two
                                                      // records sharing a Guid are retried once.
                                                      itemsToReRestore.TryAdd(current.Data.Guid, (current.Data, current.Destination));
                                                  }
                                              });

        /// <summary>
        /// Produces (record, destination folder Id) pairs. Records first go through
        /// FilterItemsToRestore, which drops the skipped ones. Each kept record goes to
        /// defaultContactFolder's Id when that folder is given (RestoreItemsAsync passes its entry
        /// point here); otherwise it goes to the folder that the dictionary maps its directory Guid
        /// to. Pairs with no destination are dropped with an error log.
        /// </summary>
        internal Source<(ProtectedObjectVersionListRecord Data, string Destination), NotUsed> RestoreSource(CancellationToken token,
                                                                                                             IEnumerable<ProtectedObjectVersionListRecord> items,
                                                                                                             IUserCloudTask task,
                                                                                                             ContactFolder defaultContactFolder,
                                                                                                             Dictionary<string, ContactFolder> directoryGuidAndCorrespondingContactFolderPairs,
                                                                                                             List<Contact> contactsMetadata)
        {
            var restoreSource = Source.From(items)
                                      .Via(FilterItemsToRestore(token, task, defaultContactFolder, directoryGuidAndCorrespondingContactFolderPairs, contactsMetadata))
                                      .Via(Flow.FromFunction<(ProtectedObjectVersionListRecord Data, Contact Contact), (ProtectedObjectVersionListRecord Data, string Destination)>(current =>
                                      {
                                          // Checking the token for each item turns cancellation
                                          // into a stream failure.
                                          token.ThrowIfCancellationRequested();

                                          var destination = defaultContactFolder?.Id;

                                          // The lookup uses the record's directory Guid, the same
                                          // key RestoreSourceContainersAsync yields. A missing key
                                          // or a null folder, for example one whose creation
                                          // failed, leaves the destination empty.
                                          if (string.IsNullOrWhiteSpace(destination) && directoryGuidAndCorrespondingContactFolderPairs.TryGetValue(current.Data.Directory.Guid, out var contactFolder) && contactFolder != null)
                                          {
                                              destination = contactFolder.Id;
                                          }

                                          return (current.Data, Destination: destination);
                                      }));

            // A record dropped here is logged as failed but is neither queued for retry nor
            // counted as skipped or processed.
            var filterNoDestinationsItems = restoreSource.Where(current =>
            {
                if (string.IsNullOrWhiteSpace(current.Destination))
                {
                    Logger.Error("Contact '{@versionGuid}', action '{@action}', status 'failed'. Parent's contact folder does not exists", current.Data.Guid, Office365ChangeType.Restore);
                    return false;
                }

                return true;
            });

            return filterNoDestinationsItems;
        }

        /// <summary>
        /// Maps backup containers to destination folders and yields pairs of container Guid and
        /// folder. Without an entry point, the root container goes to the mailbox's default contact
        /// folder. Each container under the root goes to an existing folder with the same name,
        /// ignoring case, or to a new folder created for it. With an entry point, every container
        /// under the root maps to that entry point. Directory progress counts mapped folders as
        /// successful and containers outside the root as skipped.
        /// </summary>
        internal override async IAsyncEnumerable<KeyValuePair<string, ContactFolder>> RestoreSourceContainersAsync(IUserCloudTask task,
                                                                                                                   ContactFolder entryPoint,
                                                                                                                   List<ProtectedObjectDetails> sourceContainers,
                                                                                                                   Dictionary<string, object> additionalData = null)
        {
            // The default contact folder is read even when an entry point is given. It is the
            // parent of any folder created below and the destination of the root container.
            var defaultContactFolder = await _providerBase.GetEntityAsync(_destinationAccount.Id, null, null, task.CancellationSource.Token);
            var directoryGuidAndCorrespondingContactFolderPairs = new Dictionary<string, ContactFolder>();

            if (entryPoint == default)
            {
                // The root is found by exact path. Inside this branch the entry point is null, so
                // the root maps to the default folder.
                var root = sourceContainers.FirstOrDefault(c => c.Path == _rootPath.Value);

                if (root != default)
                {
                    yield return new KeyValuePair<string, ContactFolder>(root.Guid, entryPoint ?? defaultContactFolder);
                    FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulDirectories: 1));
                }
                else
                {
                    Logger.Error("Could not find root contacts container.");
                }

                // All existing contact folders of the destination mailbox are listed once, so the
                // name matching below needs no further calls.
                var availableContactFolders = await _providerBase.GetIncrementalChangesAsync(_destinationAccount.Id, null, token: task.CancellationSource.Token)
                                                                          .ToListAsync();

                // Keys are lowercase display names, so matching ignores case. When mailbox folders
                // have names that differ only in case, the first one is used.
                directoryGuidAndCorrespondingContactFolderPairs = availableContactFolders.GroupBy(kvp => kvp.DisplayName.ToLower()).ToDictionary(g => g.Key, g => g.First());
            }

            // What the selected containers hold besides the contact folders (the contact lists, the
            // containers of the user's other data) is not restored here: it counts as skipped.
            foreach (var _ in sourceContainers.Where(c => !(c.Path == "/office365" && c.Name == "contacts") && c.Path != _rootPath.Value && c.Path?.StartsWith(_rootPath.Value + "/") != true))
            {
                // One skipped directory for each container that is not the contacts container
                // itself, not the root and not under the root. For example, if _rootPath were
                // '/r', a container at '/r/Work' would be restored, one at '/other' skipped, and
                // the one with path '/office365' and name 'contacts' counted as neither.
                FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedDirectories: 1));
            }

            // Only containers strictly below the root are mapped; the trailing slash keeps a
            // sibling such as '/rx' from matching root '/r'.
            foreach (var sourceContainer in sourceContainers.Where(sourceContainer => !(sourceContainer.Path == "/office365" && sourceContainer.Name == "contacts") && sourceContainer.Path != _rootPath.Value && sourceContainer.Path?.StartsWith(_rootPath.Value + "/") == true))
            {

                KeyValuePair<string, ContactFolder> outlookKvp;
                ContactFolder outlookContacts;
                if (entryPoint == default)
                {
                    // Matching uses only the container's Name, lowercased like the dictionary
                    // keys. A folder created below is not added to the dictionary.
                    if (!directoryGuidAndCorrespondingContactFolderPairs.TryGetValue(sourceContainer.Name.ToLower(), out outlookContacts))
                    {
                        try
                        {
                            // A missing folder is created directly under the default contact
                            // folder, whatever the container's depth in the backup path.
                            outlookContacts = await _providerBase.CreateAsync(_destinationAccount.Id, defaultContactFolder.Id, sourceContainer.Name, token: task.CancellationSource.Token);
                        }
                        catch (Exception ex)
                        {
                            // A failed creation is logged and leaves the folder null. The pair is
                            // still yielded, and RestoreSource later drops that container's
                            // contacts with an error.
                            Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsRestoreFeature), nameof(RestoreSourceContainersAsync));
                        }
                    }

                    outlookKvp = new KeyValuePair<string, ContactFolder>(sourceContainer.Guid, outlookContacts);

                    outlookContacts = null;
                }
                else
                {
                    // With an entry point, no lookup or creation happens: every container under
                    // the root restores into it.
                    outlookKvp = new KeyValuePair<string, ContactFolder>(sourceContainer.Guid, entryPoint);
                }

                // Only pairs that have a folder count as successful directories.
                if (outlookKvp.Value != default)
                {
                    FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulDirectories: 1));
                }

                yield return outlookKvp;
            }
        }

        /// <summary>
        /// Builds the text used in log lines: DisplayName, else NickName, else GivenName and
        /// Surname joined by a space. For example, empty DisplayName and NickName with GivenName
        /// 'Given' and Surname 'Family' give 'Given Family'.
        /// </summary>
        private string GetContactDetails(Contact current)
        {
            var name = string.IsNullOrEmpty(current.DisplayName) ? !string.IsNullOrEmpty(current.NickName) ? current.NickName : current.GivenName + " " + current.Surname : current.DisplayName;

            return string.IsNullOrEmpty(name) ? "<not available>" : $"{name}";
        }

        /// <summary>
        /// Makes the change in the destination mailbox and reports success. Items with Continue
        /// false pass straight through as failures with empty text, keeping their destination for
        /// the retry queue. Add creates the contact, then stores extra data on it and records its
        /// new id against the backup record's parent. Update replaces the contact found by
        /// NewExternalSourceId, or by the contact's own Id when that is null. Exceptions that
        /// ShouldInterruptTask flags propagate and fail the stream; others are recorded and only
        /// the item fails.
        /// </summary>
        internal Flow<(ProtectedObjectVersionListRecord Data, Contact Contact, Office365ChangeType Action, long? SourceContactLength, bool Continue),
                              (ProtectedObjectVersionListRecord Data, string Destination, string ContactDetails, bool IsSuccess), NotUsed>
            Sender(IUserCloudTask task, string userId, ContactFolder entryPoint) => Flow.Create<(ProtectedObjectVersionListRecord Data, Contact Contact, Office365ChangeType Action, long? SourceContactLength, bool Continue)>()
                                                                                           .SelectAsync(1, async current =>
                                                                                           {
                                                                                               var restored = false;
                                                                                               var contactDetails = string.Empty;
                                                                                               try
                                                                                               {
                                                                                                   if (!current.Continue)
                                                                                                   {
                                                                                                       // ActionDecorator sets Continue false for every
                                                                                                       // Unknown action, so items coming from that stage
                                                                                                       // never reach the default case below.
                                                                                                       return (Data: current.Data, Destination: current.Contact.ParentFolderId, ContactDetails: contactDetails, current.Continue);
                                                                                                   }

                                                                                                   contactDetails = GetContactDetails(current.Contact);

                                                                                                   switch (current.Action)
                                                                                                   {
                                                                                                       case Office365ChangeType.None:
                                                                                                           // None counts as restored without any call to the
                                                                                                           // mailbox.
                                                                                                           restored = true;
                                                                                                           break;
                                                                                                       case Office365ChangeType.Add:
                                                                                                           var importedContact = await _contactProvider.AddContactAsync(userId, current.Contact);
                                                                                                           if (importedContact == null)
                                                                                                           {
                                                                                                               // Thrown into the outer catch, which records the
                                                                                                               // error, so the item fails and is queued for retry.
                                                                                                               throw new InvalidOperationException($"Agent could not restore the contact: '{current.Contact.Id}'");
                                                                                                           }

                                                                                                           // Set before the follow-up calls. Once the contact
                                                                                                           // exists, a failure in those calls is only logged,
                                                                                                           // and the item counts as restored instead of being
                                                                                                           // queued and added again on a retry.
                                                                                                           restored = true;
                                                                                                           try
                                                                                                           {
                                                                                                               await _contactProvider.SetAdditionalDataAsync(userId, importedContact.Id, current.Contact.Id);
                                                                                                               await UpdateObjectNewExternalSourceId(entryPoint, importedContact?.Id, current.Data.ParentGuid, task);
                                                                                                           }
                                                                                                           catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
                                                                                                           {
                                                                                                               Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsRestoreFeature), nameof(Sender));
                                                                                                           }
                                                                                                           break;
                                                                                                       case Office365ChangeType.Update:
                                                                                                           // Success is judged only by a non-null result. A
                                                                                                           // null result fails the item without anything being
                                                                                                           // recorded in ErrorHandler.
                                                                                                           var result = await _contactProvider.UpdateContactAsync(userId, current.Contact, current.Data.NewExternalSourceId ?? current.Contact.Id);
                                                                                                           restored = result != null;

                                                                                                           break;
                                                                                                       default:
                                                                                                           throw new NotSupportedException($"{current.Action} is not supported yet");
                                                                                                   }

                                                                                                   if (restored)
                                                                                                   {
                                                                                                       // The transfer size is the metadata length from
                                                                                                       // Converter and is counted only for restored items.
                                                                                                       FeatureHelper.SetProgress(task, transferSize: current.SourceContactLength);
                                                                                                   }
                                                                                               }
                                                                                               catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
                                                                                               {
                                                                                                   Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsRestoreFeature), nameof(Sender));
                                                                                                   // The error stays recorded against the version Guid
                                                                                                   // until PostRestoreFlow clears it after a later
                                                                                                   // successful attempt.
                                                                                                   ErrorHandler.SetError(current.Data.Guid, ex);
                                                                                               }

                                                                                               return (Data: current.Data, Destination: current.Contact.ParentFolderId, ContactDetails: contactDetails, IsSuccess: restored);
                                                                                           })
                                                                                           .Named("sender");

        #endregion Overrides

        #region Private Methods

        /// <summary>
        /// Decides which records are actually sent. Records are batched with GroupedWithin(4, 1
        /// second), so a batch holds up to 4 records or whatever arrived within a second.
        /// PrepareDbContacts checks one batch at a time, and SelectMany then flattens the kept
        /// pairs back into single elements. For example, 10 records available at once are checked
        /// as batches of 4, 4 and 2.
        /// </summary>
        private Flow<ProtectedObjectVersionListRecord, (ProtectedObjectVersionListRecord Data, Contact Contact), NotUsed> FilterItemsToRestore(CancellationToken token,
                                                                                                                                               IUserCloudTask task,
                                                                                                                                               ContactFolder entryPoint,
                                                                                                                                               Dictionary<string, ContactFolder> restoredSourceContainers,
                                                                                                                                               List<Contact> contactsMetadata)
        {
            // Checks one batch against contactsMetadata and reports the batch's skips to progress.
            // Returns the kept records, each paired with an empty placeholder Contact.
            async Task<List<(ProtectedObjectVersionListRecord, Contact)>> PrepareDbContacts(IEnumerable<ProtectedObjectVersionListRecord> dbContacts)
            {
                var localDbContacts = dbContacts.ToList();
                var restoreItems = new List<(ProtectedObjectVersionListRecord, Contact)>();

                // Both id maps are built from the same contactsMetadata list for every batch.
                var (externalIdToContactMap, newExternalIdToContactMap) = PrepareIdMappings(contactsMetadata, ex => ex.Extensions);

                // Without overwrite, a record is skipped when its ExternalSourceId matches either
                // id map (the second keeps the destination's ids in the EWS form), meaning the
                // contact already exists in the mailbox. A record whose
                // ExternalSourceId is null would make TryGetValue throw.
                if (!_overwrite.Value)
                {
                    foreach (var dbContact in localDbContacts)
                    {
                        if (externalIdToContactMap.TryGetValue(dbContact.ExternalSourceId, out _))
                        {
                            _totalSkippedItemsCount.IncrementAndGet();
                            continue;
                        }

                        if (newExternalIdToContactMap.TryGetValue(EwsConverter.ConvertToEwsIdFormat(dbContact.ExternalSourceId), out _))
                        {
                            _totalSkippedItemsCount.IncrementAndGet();
                            continue;
                        }

                        // The empty Contact is only a placeholder. The real contact is read from
                        // its version's metadata later, in Converter.
                        restoreItems.Add((dbContact, new Contact()));
                    }
                }
                else
                {
                    // With overwrite on, a record is kept only when its contact exists in
                    // contactsMetadata and its timestamp differs. The match is by
                    // ExternalSourceId, or by NewExternalSourceId when that is set.
                    var metadata = localDbContacts

                                        .Select(dbContact =>
                                        {
                                            // LastWriteDate holds Unix milliseconds and is
                                            // converted to a UTC DateTime for the comparison
                                            // below.
                                            var dateUtc = (DateTimeOffset.FromUnixTimeMilliseconds(dbContact.LastWriteDate.Value)).UtcDateTime;

                                            var contact = contactsMetadata.FirstOrDefault(d => d.Id == dbContact.ExternalSourceId || dbContact.NewExternalSourceId != null && d.Id == dbContact.NewExternalSourceId);

                                            if (contact == default)
                                            {
                                                Logger.Warning("Agent can't overwrite a contact that doesn't exist: {@contactId}", dbContact.NewExternalSourceId ?? dbContact.ExternalSourceId);
                                                _totalSkippedItemsCount.IncrementAndGet();
                                                return default;
                                            }

                                            // The comparison uses the DateTime part of
                                            // LastModifiedDateTime, down to the tick. An equal
                                            // timestamp is taken to mean the mailbox already holds
                                            // this version, so the record is skipped.
                                            if (contact.LastModifiedDateTime.HasValue && dateUtc == contact.LastModifiedDateTime.Value.DateTime)
                                            {
                                                _totalSkippedItemsCount.IncrementAndGet();
                                                return default;
                                            }

                                            return (dbContact, new Contact());
                                        })

                                        .Where(c => c.Item1 != default || c.Item2 != default)
                                        .ToList();

                    restoreItems.AddRange(metadata);
                }

                // The batch's skipped objects equal its size minus the kept count. For example, a
                // batch of 4 with 1 kept reports 3 skipped.
                FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: localDbContacts.Count - restoreItems.Count, skippedSize: localDbContacts.Sum(x => x.Size) + restoreItems.Sum(x => x.Item1.Size)));

                return restoreItems;
            }

            // Flattening with the identity selector turns each batch's list back into single
            // (record, Contact) elements, in batch order.
            return FlowOperations.SelectMany<ProtectedObjectVersionListRecord, List<(ProtectedObjectVersionListRecord, Contact)>, (ProtectedObjectVersionListRecord, Contact), NotUsed>(FlowOperations.SelectAsync<ProtectedObjectVersionListRecord, IEnumerable<ProtectedObjectVersionListRecord>, List<(ProtectedObjectVersionListRecord, Contact)>, NotUsed>(Flow.Create<ProtectedObjectVersionListRecord>()
                                                                                                                                                                                            .GroupedWithin(4, TimeSpan.FromSeconds(1)),
                                                                                                                                                                                        1,
                                                                                                                                                                                        asyncItems => PrepareDbContacts(asyncItems)),
                                                                        contacts => contacts); // merge in one single data structure
        }

        #endregion Private Methods
    }
}
