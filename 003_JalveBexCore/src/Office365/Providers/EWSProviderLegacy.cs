/*
 * Restores and edits mailbox content and reads its changes through the EWS managed API, using one
 * ExchangeService built in the constructor for the mailbox in _userEmailAddress. Every service
 * call is preceded, directly or by its caller, by RefreshTokenIfExpired, and most reads go through
 * CatchEwsThrottlingAsync. Restores save MIME content as a new item or overwrite an existing one,
 * then wait at most AppConfig.TimeoutRequest before throwing TimeoutException. The sync
 * enumerators page SyncFolderHierarchy or SyncFolderItems until no more changes remain, storing
 * each page's sync state so a later call can resume. Created messages from
 * GetSynchronizeMessagesAsync are grouped by GetMessagePackages and fetched in batches through
 * BatchGetMessageProperties and BindToItems.
 */
using JalveBex.Core.DTO;
using static JalveBex.Core.Infrastructure.Helpers.DebugHelper;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.AzureAuth;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Tasks;
using MicrosoftGraphDataModels = Microsoft.Graph;

using Microsoft.Exchange.WebServices.Data;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DetailsBackupMessage = JalveBex.Core.Office365.DTO.Exchange.DetailsBackupMessage;

namespace JalveBex.Core.Office365.Providers
{
    public partial class EWSProviderLegacy : IEWSProviderLegacy
    {

        public const long MaxBatchSize = 281821014;
        private const string IncorrectMessageError = "Unexpected XML declaration";
        private const int TooLargeBatchObjectHResult = -2146232000;

        private readonly CertAuthenticationHelper _certAuthenticationHelper;
        private readonly ExchangeService _exchangeService;
        private readonly FeatureHelper _featureHelper;

        private readonly string _userEmailAddress;

        private readonly ManualResetEventAsync _throttlingSemaphore = new ManualResetEventAsync(true);

        /// <summary>
        /// Validates its arguments before building anything: a null logger or featureHelper raises
        /// ArgumentNullException, and a null appConfig raises ArgumentException. graphConfig and
        /// userEmailAddress are checked by the ThrowIfNull and ThrowIfNullOrWhiteSpace extensions.
        /// The ExchangeService is created once here and shared by every method of the instance.
        /// </summary>
        public EWSProviderLegacy(ILogger logger, JalveBex.Core.DTO.Configuration appConfig, MSGraphConfig graphConfig, string userEmailAddress, FeatureHelper featureHelper)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            AppConfig = appConfig ?? throw new ArgumentException(nameof(appConfig));

            // graphConfig is not stored; it is only checked and handed to CertAuthenticationHelper
            // below.
            graphConfig.ThrowIfNull(nameof(graphConfig));
            userEmailAddress.ThrowIfNullOrWhiteSpace(nameof(userEmailAddress));
            _featureHelper = featureHelper ?? throw new ArgumentNullException(nameof(featureHelper));

            _userEmailAddress = userEmailAddress;


            // Assigned before GetExchangeService is called on the next line, so the field is
            // already set when that call runs.
            _certAuthenticationHelper = new CertAuthenticationHelper(graphConfig);
            _exchangeService = GetExchangeService();
        }

        private JalveBex.Core.DTO.Configuration AppConfig { get; }

        private ILogger Logger { get; }

        private static string ExchangeUrl => "https://outlook.office365.com/EWS/Exchange.asmx";

        /// <summary>
        /// Holds the last token written by a sync enumerator. The folder and message syncs store
        /// the caller's own token object here, so the property and the caller's variable refer to
        /// the same instance and see the same updated Token.
        /// </summary>
        public SynchronizationToken SynchronizationToken { get; private set; }

        /// <summary>
        /// Property tag read as MapiPropertyType.Boolean in the search for the TeamsMessagesData
        /// folder.
        /// </summary>
        private const int HiddenPropTag = 0x10F4;

        /// <summary>
        /// Binds the appointment loading only its attachments, adds the Graph attachment's bytes
        /// under the same name, copies ContentId and the inline flag, and saves. eventId goes to
        /// Bind unconverted, so it must already be in EWS id format. The method blocks on .Result
        /// and .Wait, and exceptions reach the caller.
        /// </summary>
        public void AddEventAttachment(string eventId, MicrosoftGraphDataModels.FileAttachment attachment)
        {
            RefreshTokenIfExpired();

            var propertySet = new PropertySet(ItemSchema.Attachments);

            var exchangeAppointment = Appointment.Bind(_exchangeService, eventId, propertySet).Result;

            var attachmentToCopy = exchangeAppointment.Attachments.AddFileAttachment(attachment.Name, attachment.ContentBytes) as FileAttachment;

            attachmentToCopy.ContentId = attachment.ContentId;
            // A null IsInline counts as not inline.
            attachmentToCopy.IsInline = attachment.IsInline.HasValue && attachment.IsInline.Value;

            // AlwaysOverwrite replaces the server copy with this version, and SendToNone keeps
            // attendees from receiving an update for the change.
            exchangeAppointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone).Wait();
        }

        /// <summary>
        /// Converts the Graph-style id to EWS format, removes every attachment and saves. Any
        /// failure is logged and swallowed, so the returned task completes normally either way and
        /// callers cannot tell whether attachments were removed.
        /// </summary>
        public async Task DeleteAttachmentsAsync(string eventId)
        {
            try
            {
                RefreshTokenIfExpired();

                var propertySet = new PropertySet(ItemSchema.Attachments);

                var eventIdConvertedToEwsFormat = EwsConverter.ConvertToEwsIdFormat(eventId);
                var exchangeAppointment = await Appointment.Bind(_exchangeService, eventIdConvertedToEwsFormat, propertySet);

                // Clear only empties the local collection; the deletions are sent to the server by
                // the Update call that follows.
                exchangeAppointment.Attachments.Clear();
                await exchangeAppointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred while deleting event attachments. Event_Id={@EventId}", eventId);
            }
        }

        /// <summary>
        /// Binds the appointment loading RequiredAttendees and adds each Graph attendee with a
        /// non-empty address to the EWS list matching its type. Attendees are appended to the lists
        /// rather than replacing them. Errors are logged with the event id, subject and start time,
        /// and they are not rethrown.
        /// </summary>
        public async Task UpdateEventAttendeesAsync(MicrosoftGraphDataModels.Event @event)
        {
            try
            {
                RefreshTokenIfExpired();

                var propertySet = new PropertySet(AppointmentSchema.RequiredAttendees);

                var eventIdConvertedToEwsFormat = EwsConverter.ConvertToEwsIdFormat(@event.Id);
                var exchangeAppointment = await Appointment.Bind(_exchangeService, eventIdConvertedToEwsFormat, propertySet);

                // Attendees whose EmailAddress.Address is null or empty are skipped.
                foreach (var attendee in @event.Attendees.Where(c => !string.IsNullOrEmpty(c.EmailAddress.Address)).ToList())
                {
                    var exchangeAttendee = new Microsoft.Exchange.WebServices.Data.Attendee()
                    {
                        Name = attendee.EmailAddress.Name,
                        Address = attendee.EmailAddress.Address
                    };

                    // Required and Optional map directly; every other type, including Resource,
                    // goes to Resources.
                    switch (attendee.Type)
                    {
                        case MicrosoftGraphDataModels.AttendeeType.Required:
                            exchangeAppointment.RequiredAttendees.Add(exchangeAttendee);
                            break;

                        case MicrosoftGraphDataModels.AttendeeType.Optional:
                            exchangeAppointment.OptionalAttendees.Add(exchangeAttendee);
                            break;

                        default:
                            exchangeAppointment.Resources.Add(exchangeAttendee);
                            break;
                    }
                }

                await exchangeAppointment.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
            }
            catch (Exception ex)
            {
                // The event is logged as a single preformatted string rather than as separate
                // structured properties.
                var info = $"Event_Id={@event.Id} subject={@event.Subject} start_dateTime={@event.Start.DateTime}";
                Logger.Error(ex, "An error occurred while updating event attendees. {@Object}", info);
            }
        }

        /// <summary>
        /// Creates a new EmailMessage in parentFolderId from raw MIME bytes and returns the unique
        /// id the server assigns on save. protectedObjectId appears only in the log lines.
        /// </summary>
        public string RestoreEmail(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent)
        {
            RefreshTokenIfExpired();

            Item item = new Microsoft.Exchange.WebServices.Data.EmailMessage(_exchangeService);
            // The MIME bytes are declared as UTF-8.
            item.MimeContent = new MimeContent("UTF-8", mimeContent);

            // Sets extended property 0xE07, which the table in BindToItems lists as message flags,
            // to 1 on the new item before it is saved.
            var idempotenceProperty = new ExtendedPropertyDefinition(0xE07, MapiPropertyType.Integer);
            item.SetExtendedProperty(idempotenceProperty, 1);

            Logger.Debug("Sending request to EWS for item: {ItemId}", protectedObjectId);

            // Wait blocks the calling thread until Save finishes or AppConfig.TimeoutRequest
            // elapses. A false result means the time ran out. A failed Save surfaces as an
            // AggregateException from Wait.
            var result = item
                .Save(parentFolderId)
                .Wait(AppConfig.TimeoutRequest);
            if (result == false)
            {
                throw new TimeoutException("Can't restore email in desired time");
            }

            Logger.Debug("Get response from EWS for item: {ItemId}", protectedObjectId);

            // item.Id is read only after Save has completed, which is when the server-assigned id
            // is available.
            return item.Id.UniqueId;
        }

        /// <summary>
        /// Binds the existing message by its converted id with IdOnly, replaces its MIME content
        /// and overwrites it on the server, returning its unique id. The bind is awaited, but the
        /// update blocks through Wait with the same timeout as the restore methods.
        /// </summary>
        public async Task<string> UpdateEmailAsync(string protectedObjectId, byte[] mimeContent)
        {
            RefreshTokenIfExpired();

            Logger.Debug("Sending request to EWS for item: {ItemId}", protectedObjectId);

            var itemId = EwsConverter.ConvertToEwsIdFormat(protectedObjectId);
            var bindedMessage = await Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(_exchangeService, itemId, new PropertySet(BasePropertySet.IdOnly));
            bindedMessage.MimeContent = new MimeContent("UTF-8", mimeContent);

            var result = bindedMessage.Update(ConflictResolutionMode.AlwaysOverwrite)
                .Wait(AppConfig.TimeoutRequest);
            if (result == false)
            {
                throw new TimeoutException("Can't update email in desired time");
            }

            Logger.Debug("Get response from EWS for item: {ItemId}", protectedObjectId);

            return bindedMessage.Id.UniqueId;
        }

        /// <summary>
        /// Follows the same flow as RestoreEmail, but creates a MeetingCancellation, so the
        /// restored item is saved as that EWS type.
        /// </summary>
        public string RestoreMeetingCancellation(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent)
        {
            RefreshTokenIfExpired();

            Item item = new MeetingCancellation(_exchangeService);
            item.MimeContent = new MimeContent("UTF-8", mimeContent);

            // The same 0xE07 property is set to 1 here as in the other restore methods.
            var idempotenceProperty = new ExtendedPropertyDefinition(0xE07, MapiPropertyType.Integer);
            item.SetExtendedProperty(idempotenceProperty, 1);

            Logger.Debug("Sending request to EWS for item: {ItemId}", protectedObjectId);

            var result = item
                .Save(parentFolderId)
                .Wait(AppConfig.TimeoutRequest);
            if (result == false)
            {
                throw new TimeoutException("Can't restore email in desired time");
            }

            Logger.Debug("Get response from EWS for item: {ItemId}", protectedObjectId);

            return item.Id.UniqueId;
        }

        /// <summary>
        /// Follows the same flow as RestoreEmail, but builds a MeetingRequest from the MIME bytes.
        /// </summary>
        public string RestoreMeetingRequest(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent)
        {
            RefreshTokenIfExpired();

            Item item = new MeetingRequest(_exchangeService);
            item.MimeContent = new MimeContent("UTF-8", mimeContent);

            var idempotenceProperty = new ExtendedPropertyDefinition(0xE07, MapiPropertyType.Integer);
            item.SetExtendedProperty(idempotenceProperty, 1);

            Logger.Debug("Sending request to EWS for item: {ItemId}", protectedObjectId);

            var result = item
                .Save(parentFolderId)
                .Wait(AppConfig.TimeoutRequest);
            if (result == false)
            {
                throw new TimeoutException("Can't restore email in desired time");
            }

            Logger.Debug("Get response from EWS for item: {ItemId}", protectedObjectId);

            return item.Id.UniqueId;
        }

        /// <summary>
        /// Follows the same flow as RestoreEmail, but builds a MeetingResponse from the MIME bytes.
        /// </summary>
        public string RestoreMeetingResponse(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent)
        {
            RefreshTokenIfExpired();

            Item item = new MeetingResponse(_exchangeService);
            item.MimeContent = new MimeContent("UTF-8", mimeContent);

            var idempotenceProperty = new ExtendedPropertyDefinition(0xE07, MapiPropertyType.Integer);
            item.SetExtendedProperty(idempotenceProperty, 1);

            Logger.Debug("Sending request to EWS for item: {ItemId}", protectedObjectId);

            var result = item
                .Save(parentFolderId)
                .Wait(AppConfig.TimeoutRequest);
            if (result == false)
            {
                throw new TimeoutException("Can't restore email in desired time");
            }

            Logger.Debug("Get response from EWS for item: {ItemId}", protectedObjectId);

            return item.Id.UniqueId;
        }

        /// <summary>
        /// When the mailbox has no archive, GetKnownFolderIdAsync returns null, and that null is
        /// turned into MailboxArchiveAccessException for this mailbox.
        /// </summary>
        public async Task<string> GetArchiveRootIdAsync()
        {
            return await GetKnownFolderIdAsync(WellKnownFolderName.ArchiveRoot) ??
                   throw new MailboxArchiveAccessException(_userEmailAddress);
        }

        /// <summary>
        /// Returns the folder's unique id, or null only when EWS reports ErrorFolderNotFound; every
        /// other service error propagates. Binding with IdOnly keeps the response to the id alone.
        /// </summary>
        public async Task<string> GetKnownFolderIdAsync(WellKnownFolderName name)
        {
            try
            {
                RefreshTokenIfExpired();
                var folder = await CatchEwsThrottlingAsync(() => Folder.Bind(_exchangeService, name,
                    new PropertySet(BasePropertySet.IdOnly)));
                return folder.Id.UniqueId;
            }
            catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorFolderNotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Works like GetKnownFolderIdAsync but returns the bound Folder with its first-class
        /// properties, or null when the folder does not exist.
        /// </summary>
        public async Task<Folder> GetKnownFolderAsync(WellKnownFolderName name)
        {
            try
            {
                RefreshTokenIfExpired();
                return await CatchEwsThrottlingAsync(() => Folder.Bind(_exchangeService, name,
                    PropertySet.FirstClassProperties));
            }
            catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorFolderNotFound)
            {
                return null;
            }
        }

        /// <summary>
        ///     Get changed archive folders from provided synchronization token
        /// </summary>
        public async IAsyncEnumerable<FolderChange> GetSynchronizeArchiveFoldersAsync(SynchronizationToken synchronizationToken)
        {
            RefreshTokenIfExpired();
            
            // Each iteration asks for folder changes under ArchiveRoot since the token's current
            // value.
            ChangeCollection<FolderChange> folderChanges = null;
            do
            {
                folderChanges =
                    await CatchEwsThrottlingAsync(() =>
                        _exchangeService.SyncFolderHierarchy(WellKnownFolderName.ArchiveRoot,
                            PropertySet.FirstClassProperties,
                            synchronizationToken.Token));

                // The new SyncState is written back before this page's changes are yielded. The
                // next loop call therefore starts after this page, and the token already points
                // past the whole page while its changes are still being consumed.
                if (synchronizationToken != null)
                {
                    synchronizationToken.Token = folderChanges.SyncState;
                    SynchronizationToken = synchronizationToken;
                }

                foreach (var change in folderChanges)
                {
                    yield return change;
                }
            } while (folderChanges.MoreChangesAvailable);
        }

        /// <summary>
        /// Pages the folder hierarchy under MsgFolderRoot the same way as the archive sync. Each
        /// change is wrapped in FolderChangeAdditionalData, and partial-sync data from the token is
        /// applied where the folder id matches.
        /// </summary>
        public async IAsyncEnumerable<FolderChangeAdditionalData> GetSynchronizeMailboxFoldersAsync(SynchronizationToken synchronizationToken, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            RefreshTokenIfExpired();

            ChangeCollection<FolderChange> folderChanges;
            do
            {
                folderChanges =
                    await CatchEwsThrottlingAsync(() =>
                        _exchangeService.SyncFolderHierarchy(WellKnownFolderName.MsgFolderRoot,
                            PropertySet.FirstClassProperties,
                            synchronizationToken.Token));

                // As in the archive sync, the caller's token is updated in place and published
                // through the SynchronizationToken property.
                if (synchronizationToken != null)
                {
                    synchronizationToken.Token = folderChanges.SyncState;
                    SynchronizationToken = synchronizationToken;
                }

                foreach (var change in folderChanges)
                {
                    var folderChangeAdditionalData = new FolderChangeAdditionalData(change);
                    // Folders listed for partial sync are keyed by the folder id string. A change
                    // whose Folder is absent has no key and keeps the unmodified change data.
                    if ((change.Folder as Folder)?.Id?.ToString() is string folderKey && synchronizationToken?.FoldersForPartialySync?.TryGetValue(folderKey, out var additionalData) == true)
                    {
                        folderChangeAdditionalData.Apply(additionalData);
                    }

                    yield return folderChangeAdditionalData;
                }
            } while (folderChanges.MoreChangesAvailable);
        }

        /// <summary>
        ///     Get changed contacts list folders from provided synchronization token
        /// </summary>
        public async IAsyncEnumerable<ContactGroup> GetSynchronizeContactsListsAsync()
        {
            RefreshTokenIfExpired();
            
            // NOTE: We can't select contact lists from ArchiveRoot and MsgFolderRoot.
            // Soft deleted and empty folders will not be exported
            FindFoldersResults folderChanges;
            // Searches the whole tree from Root in pages of 512 folders, keeping only folders
            // whose FolderClass is IPF.Contact.MOC.ContactGroup.
            FolderView folderView = new FolderView(512);
            folderView.Traversal = FolderTraversal.Deep;
            do
            {
                folderChanges = await CatchEwsThrottlingAsync(() => _exchangeService.FindFolders(WellKnownFolderName.Root,
                    new SearchFilter.IsEqualTo(FolderSchema.FolderClass, "IPF.Contact.MOC.ContactGroup"), folderView));

                foreach (var folder in folderChanges)
                {
                    // Each folder gets one FindItems call with a page size of 512. Results are
                    // filtered to ContactGroup, so other item types in those folders are ignored.
                    var items = await CatchEwsThrottlingAsync(() => folder.FindItems(new ItemView(512)));

                    foreach (var contactGroup in items.OfType<ContactGroup>())
                    {
                        yield return contactGroup;
                    }
                }

                // Advancing Offset by the count returned moves the next FindFolders call to the
                // following page. For example, after a full first page Offset becomes 512; the
                // loop stops once MoreAvailable is false.
                folderView.Offset += folderChanges.Count();
            } while (folderChanges.MoreAvailable);
        }

        /// <summary>
        /// When contactGroup is non-null, that existing group is overwritten in place; otherwise a
        /// new group is saved in the Contacts well-known folder. In both cases the name,
        /// description and members come from contactList, and the group's unique id is returned.
        /// </summary>
        public string RestoreContactsLists(string protectedObjectId, ContactList contactList, ContactGroup contactGroup)
        {
            RefreshTokenIfExpired();

            var exportedContactList = contactGroup ?? new Microsoft.Exchange.WebServices.Data.ContactGroup(_exchangeService);
            exportedContactList.DisplayName = contactList.DisplayName;
            exportedContactList.Body = new MessageBody(contactList.Description);
            // Clearing first makes the member list exactly the backup's contacts instead of a
            // union with the current members.
            exportedContactList.Members.Clear();
            // A null Contacts collection yields an empty member list, so the group ends up with no
            // members.
            exportedContactList.Members.AddRange(contactList.Contacts?.Select((contact) => new GroupMember(contact.Name, contact.Email)).ToList() ?? Enumerable.Empty<GroupMember>());
            var result = (contactGroup != null ?
                exportedContactList.Update(ConflictResolutionMode.AlwaysOverwrite) :
                exportedContactList.Save(WellKnownFolderName.Contacts))
                .Wait(AppConfig.TimeoutRequest);
            if (result == false)
            {
                throw new TimeoutException("Can't restore email in desired time");
            }

            Logger.Debug("Get response from EWS for item: {ItemId}", protectedObjectId);

            return exportedContactList.Id.UniqueId;
        }

        /// <summary>
        /// Pages SyncFolderItems over folderId, requesting IdOnly properties and
        /// AppConfig.SyncAmount changes per call. Created items not already protected are queued,
        /// updates set the id to false in cloudTask.ProtectionProgressData, and deletes remove the
        /// id from that map. Once a page has been read, its queued messages are fetched in packages
        /// and yielded before the next page is requested.
        /// </summary>
        public async IAsyncEnumerable<DetailsBackupMessage> GetSynchronizeMessagesAsync(ICloudTask cloudTask, IReadOnlyDictionary<string, JalveBex.Core.Office365.DTO.EWS.EmailMessage> unprotectedItems, string folderId, SynchronizationToken synchronizationToken, Action<TimeSpan> onThrottling, [EnumeratorCancellation] CancellationToken cancellationToken, bool isTeams, TeamSource teamSource)
        {
            RefreshTokenIfExpired();
            var messagesToBatchBind = new List<DetailsBackupMessage>();
            var folderIdObject = new FolderId(folderId);

            ChangeCollection<ItemChange> itemChanges;
            do
            {
                // onThrottling and cancellationToken are forwarded to the throttling wrapper for
                // this call.
                itemChanges = await CatchEwsThrottlingAsync(() => _exchangeService.SyncFolderItems(folderIdObject,
                    PropertySet.IdOnly, null, AppConfig.SyncAmount, SyncFolderItemsScope.NormalItems,
                    synchronizationToken.Token), onThrottling, cancellationToken);

                if (synchronizationToken != null)
                {
                    synchronizationToken.Token = itemChanges.SyncState;
                    SynchronizationToken = synchronizationToken;
                }

                foreach (var change in itemChanges)
                {
                    if (change.ChangeType == ChangeType.Create)
                    {
                        // Items for which unprotectedItems.IsProtected returns true are not queued
                        // for fetching.
                        if (unprotectedItems.IsProtected(change.ItemId.UniqueId))
                        {
                            continue;
                        }

                        // go around exchange null error
                        if (change.Item is not null)
                        {
                            messagesToBatchBind.Add(new EWSDetailsBackupMessage(change.Item));
                        }
                        else
                        {
                            Logger.Warning("Item is null in change {Id}", change.ItemId);
                        }
                    }

                    if (change.ChangeType == ChangeType.Update)
                    {
                        // Stores false for the id whether or not the key is already present.
                        cloudTask.ProtectionProgressData.AddOrUpdate(change.ItemId.UniqueId, false, (key, value) => false);
                    }

                    if (change.ChangeType == ChangeType.Delete)
                    {
                        cloudTask.ProtectionProgressData.Remove(change.ItemId.UniqueId, out _);
                    }
                }

                // GetMessagePackages splits the queue into MessagesToBind, fetched together
                // through BatchGetMessageProperties, and PostponedMessages, yielded as they are
                // without a bind.
                while (messagesToBatchBind.Count > 0)
                {
                    var messagePackages = GetMessagePackages(messagesToBatchBind, isTeams);
                    // Only the ids are passed on; the yielded properties come from the batch bind,
                    // not from the queued change items.
                    await foreach (var message in BatchGetMessageProperties(folderId, messagePackages.MessagesToBind.Select(m => m.Id).ToList(), onThrottling, cancellationToken, isTeams, teamSource))
                    {
                        yield return message;
                    }

                    foreach (var postponedMessage in messagePackages.PostponedMessages)
                    {
                        yield return postponedMessage;
                    }

                    // remove items which were processed
                    // items with big messages will be skipped, because of this exception should have max attempt number
                    var addedIds = messagePackages.MessagesToBind.Select(x => x.Id.UniqueId);
                    var postponedIds = messagePackages.PostponedMessages.Select(x => x.Id.UniqueId);
                    // Removal matches by UniqueId, so every queued entry with a processed id is
                    // dropped together. The loop makes progress only if each package takes at
                    // least one queued id.
                    messagesToBatchBind.RemoveAll(x => addedIds.Any(y => y == x.Id.UniqueId) || postponedIds.Any(y => y == x.Id.UniqueId));
                }
            } while (itemChanges.MoreChangesAvailable);
        }

        /// <summary>
        /// Asks for at most 10 changes since syncState and returns true if any came back. The new
        /// sync state is discarded, so the check does not advance any token.
        /// </summary>
        public async Task<bool> HasChanges(string folderId, string syncState)
        {
            RefreshTokenIfExpired();

            var change = await CatchEwsThrottlingAsync(() => _exchangeService.SyncFolderItems(new FolderId(folderId),
                PropertySet.IdOnly, null, 10, SyncFolderItemsScope.NormalItems,
                syncState));

            return change.Any();
        }

        /// <summary>
        /// Pages item changes in folderId and maps each one to a MessageItem. Creates, updates and
        /// read-flag changes carry a message tagged with folderName, deletes carry only the item
        /// id, and other change types are dropped. The enumeration ends with one HashChange item
        /// carrying the final sync state.
        /// </summary>
        public async IAsyncEnumerable<MessageItem> GetSynchronizedItemsAsync(string folderId, string folderName, string synchronizationToken, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            RefreshTokenIfExpired();

            ChangeCollection<ItemChange> itemChanges;
            do
            {
                itemChanges = await CatchEwsThrottlingAsync(() => _exchangeService.SyncFolderItems(new FolderId(folderId),
                    PropertySet.IdOnly, null, AppConfig.SyncAmount, SyncFolderItemsScope.NormalItems, synchronizationToken));

                // The local token is advanced on every page. After the last page it holds the
                // final sync state, which becomes SynchronizationToken and is handed back in the
                // trailing HashChange item.
                synchronizationToken = itemChanges.SyncState;

                foreach (var change in itemChanges)
                {
                    // A Create or Update whose Item is null matches none of the typed patterns,
                    // reaches the discard arm and is skipped.
                    var messageItem = change switch
                    {
                        { ChangeType: ChangeType.Create, Item: Item item } => new MessageItem(
                            message: new EWSDetailsBackupMessage(item) { FolderName = folderName },
                            change: change.ChangeType),
                        { ChangeType: ChangeType.Update or ChangeType.ReadFlagChange, Item: Item item } => new MessageItem(
                            message: new EWSDetailsBackupMessage(item) { FolderName = folderName },
                            change: change.ChangeType),
                        { ChangeType: ChangeType.Delete } => new MessageItem(
                                objectId: change.ItemId.UniqueId,
                                change: change.ChangeType),
                        _ => null
                    };

                    if (messageItem is not null)
                    {
                        yield return messageItem;
                    }
                }
            } while (itemChanges.MoreChangesAvailable);

            // Get hash changes for pdf and mbox that are changed after received token
            SynchronizationToken = new SynchronizationToken { DeltaToken = synchronizationToken };
            // Unlike the other syncs, the property is replaced by a new SynchronizationToken
            // holding only DeltaToken. This trailing item is yielded even when no change was
            // found, so the caller always receives the latest state.
            yield return new MessageItem(change: ChangeType.HashChange, hashSyncState: synchronizationToken);
        }

        /// <summary>
        /// Fetches all ids in one BindToItems request with first-class properties, attachments and
        /// extended properties, adding the MAPI properties listed below when isTeams is true.
        /// Results come back per id as GetItemResponse entries.
        /// </summary>
        private async Task<ServiceResponseCollection<GetItemResponse>> BindToItems(IReadOnlyCollection<ItemId> itemIds, bool isTeams, CancellationToken cancellationToken)
        {
            var propertySet = new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.Attachments, ItemSchema.ExtendedProperties);
            // This additional properties is used for teams
            // ExtendedFieldURI | PropertyTag | Note 
            // ---------------- | ----------- | ---- 
            // 0x0C1F           | 3103        | Not used 
            // 0x0042           | 66          | Sender SMTP address 
            // 0x0E1D           | 3613        | Subject without "RE: " or "FW: " 
            // 0x1008           | 4104        | Body content as plain text 
            // 0x1009           | 4105        | Body content as RTF 
            // 0x007D           | 125         | Complete transport header 
            // 0x0037           | 55          | Subject with "RE: " or "FW: " 
            // 0x1035           | 4149        | Internet Message ID 
            // 0x0071           | 113         | Conversation ID 
            // 0x0E08           | 3592        | Message size 
            // 0x3FFA           | 16378       | Display replyto recipient names 
            // 0x0C1A           | 3098        | Display recipient names 
            // 0x3FFD           | 16381       | Display cc recipient names 
            // 0x3FFE           | 16382       | Display bcc recipient names 
            // 0x0E07           | 3591        | Message flags
            if (isTeams)
            {
                // Each decimal tag equals the hex tag in the table above; for example 0x0E08 is 14
                // × 256 + 8 = 3592.
                propertySet.Add(new ExtendedPropertyDefinition(3103, MapiPropertyType.Binary));
                propertySet.Add(new ExtendedPropertyDefinition(66, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(3613, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(4104, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(4105, MapiPropertyType.Binary));
                propertySet.Add(new ExtendedPropertyDefinition(125, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(55, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(4149, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(113, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(3592, MapiPropertyType.Integer));
                propertySet.Add(new ExtendedPropertyDefinition(16378, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(3098, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(16381, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(16382, MapiPropertyType.String));
                propertySet.Add(new ExtendedPropertyDefinition(3591, MapiPropertyType.Integer));
            }

            var items =
                await CatchEwsThrottlingAsync(() =>
                        _exchangeService.BindToItems(itemIds, propertySet),
                    cancellationToken: cancellationToken);
            return items;
        }

        /// <summary>
        ///     Get Messages using batch operation
        /// </summary>
        /// <param name="itemIds">Ids</param>
        /// <returns>Messages</returns>
        public async IAsyncEnumerable<DetailsBackupMessage> BatchGetMessageProperties(string folderId, List<ItemId> itemIds, Action<TimeSpan> onThrottling, [EnumeratorCancellation] CancellationToken cancellationToken, bool isTeams, TeamSource teamSource)
        {
            RefreshTokenIfExpired();

            // All ids go to a single bind, and the whole response collection is received before
            // anything is yielded.
            var items = await BindToItems(itemIds, isTeams, cancellationToken);

            // Every response goes through the switch, so failed results, including those without
            // an Item, are logged with their error message.
            var responses = items.ToList();
            foreach (var response in responses)
            {
                // Only Success results that carry an Item are yielded; Warning and Error results
                // fall to the default case and are logged.
                switch (response.Result)
                {
                    case ServiceResult.Success:
                        if (response.Item is Item item)
                        {
                            // The item's type (EmailMessage, MeetingRequest...) is the calendar
                            // method a restore chooses its way by.
                            yield return new EWSDetailsBackupMessage(item, item.GetType().Name);
                        }
                        else if (response.ErrorCode == ServiceError.ErrorItemNotFound)
                        {
                            Logger.Warning($"Item {response.Item} is not found");
                        }

                        break;
                    default:
                        Logger.Warning($"Response: {response.Result}; message: {response.ErrorMessage}");
                        break;
                }
            }
        }

        /// <summary>
        /// Searches the whole folder tree of the given mailbox, which need not be
        /// _userEmailAddress, for a folder named TeamsMessagesData whose HiddenPropTag Boolean is
        /// true. FolderView(1) returns at most the first match, with only its id and display name.
        /// No match throws TeamsFolderNotFoundException.
        /// </summary>
        public async Task<Folder> GetTeamsMessagesDataFolderAsync(string mailbox, Action<TimeSpan> onThrottling, CancellationToken? token)
        {
            RefreshTokenIfExpired();
            var teamsFolder = new FolderId(WellKnownFolderName.Root, mailbox);

            PropertySet propertySet = new PropertySet(BasePropertySet.IdOnly, new List<PropertyDefinitionBase> { FolderSchema.DisplayName });
            FolderView folderView = new FolderView(1) { PropertySet = propertySet, Traversal = FolderTraversal.Deep };
            var searchFilter = new SearchFilter.SearchFilterCollection(
                LogicalOperator.And,
                new SearchFilter.IsEqualTo(new ExtendedPropertyDefinition(HiddenPropTag, MapiPropertyType.Boolean), true),
                new SearchFilter.IsEqualTo(FolderSchema.DisplayName, "TeamsMessagesData"));

            var folder = (await CatchEwsThrottlingAsync(() => _exchangeService.FindFolders(teamsFolder,
                    searchFilter,
                    folderView), onThrottling, token ?? CancellationToken.None))
                    .FirstOrDefault()
                ?? throw new TeamsFolderNotFoundException(mailbox);

            return folder;
        }

        /// <summary>
        /// Get attachments info for message
        /// </summary>
        /// <param name="messageId">Message identifier</param>
        /// <returns></returns>
        public async Task<List<AttachmentInformation>> GetAttachmentsInformationAsync(string messageId, Action<TimeSpan> onThrottling)
        {
            RefreshTokenIfExpired();

            // HangHelper is started just before the bind and stopped in finally, so a bind that
            // throws still stops it. await using disposes the helper when the method returns.
            await using var hangHelper = new HangHelper(Logger, "EWSProvider", $"{nameof(GetAttachmentsInformationAsync)}({messageId})");
            Microsoft.Exchange.WebServices.Data.EmailMessage messageEmail;
            try
            {
                hangHelper.Start();

                // messageId is passed unconverted, so it must already be in EWS id format. Only
                // the attachment collection is loaded.
                messageEmail = await CatchEwsThrottlingAsync(() => Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(
                    _exchangeService,
                    messageId,
                    new PropertySet(
                        ItemSchema.Attachments)), onThrottling);
            }
            finally
            {
                hangHelper.Stop();
            }

            // Only FileAttachment entries are reported, so item attachments are left out; each
            // result keeps the attachment's name and size.
            return messageEmail.Attachments
                .Where(fileAttachment => fileAttachment is Microsoft.Exchange.WebServices.Data.FileAttachment)
                .Select(fileAttachment => new AttachmentInformation(fileAttachment.Name, fileAttachment.Size))
                .ToList();
        }
    }
}
