/*
 * Declares EWS operations grouped into calendars, mails, contacts and messages: restoring MIME
 * content into folders, enumerating folder and item changes, reading message bytes and attachment
 * details, and managing folders and messages. Sync methods take a SynchronizationToken and return
 * async streams, and a SynchronizationToken property sits beside them. Long reads take an
 * onThrottling callback that receives a TimeSpan, and most enumerations accept a
 * CancellationToken. Task is aliased to System.Threading.Tasks.Task because the imported EWS
 * namespace also defines a Task type, and the Folder, FileAttachment and EmailMessage aliases pick
 * one type where two imported namespaces share a name.
 */
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Task = System.Threading.Tasks.Task;
using Folder = Microsoft.Exchange.WebServices.Data.Folder;
using FileAttachment = Microsoft.Graph.FileAttachment;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;

namespace JalveBex.Core.Office365.Providers;

public interface IEWSProvider
{
    SynchronizationToken SynchronizationToken { get; }

    #region Calendars

    Task UpdateEventAttendeesAsync(Event @event);
    void AddEventAttachment(string eventId, FileAttachment attachment);
    Task DeleteAttachmentsAsync(string eventId);

    #endregion

    #region Mails

    /// <summary>
    /// Each restore method takes a parent folder, a protected object id and raw MIME bytes, and
    /// returns a string synchronously; only UpdateEmailAsync is asynchronous, and it takes no
    /// folder.
    /// </summary>
    string RestoreEmail(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent);
    Task<string> UpdateEmailAsync(string protectedObjectId, byte[] mimeContent);
    string RestoreMeetingCancellation(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent);
    string RestoreMeetingRequest(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent);
    string RestoreMeetingResponse(FolderId parentFolderId, string protectedObjectId, byte[] mimeContent);

    Task<string> GetArchiveRootIdAsync();

    Task<Folder> GetKnownFolderAsync(WellKnownFolderName name);

    /// <summary>
    /// Archive sync yields FolderChange while mailbox sync yields FolderChangeAdditionalData, and
    /// only the mailbox variant takes a CancellationToken.
    /// </summary>
    IAsyncEnumerable<FolderChange> GetSynchronizeArchiveFoldersAsync(SynchronizationToken synchronizationToken);

    IAsyncEnumerable<FolderChangeAdditionalData> GetSynchronizeMailboxFoldersAsync(
        SynchronizationToken synchronizationToken, CancellationToken cancellationToken);

    #endregion

    #region Contacts

    IAsyncEnumerable<ContactGroup> GetSynchronizeContactsListsAsync();
    string RestoreContactsLists(string protectedObjectId, ContactList contactList, ContactGroup contactGroup);

    #endregion

    #region Messages

    /// <summary>
    /// unprotectedItems maps string keys to DTO EmailMessage values; isTeams defaults to false and
    /// teamSource to Channel, so mailbox callers can omit both.
    /// </summary>
    IAsyncEnumerable<DetailsBackupMessage> GetSynchronizeMessagesAsync(ICloudTask cloudTask,
        IReadOnlyDictionary<string, EmailMessage> unprotectedItems, string folderId,
        SynchronizationToken synchronizationToken, Action<TimeSpan> onThrottling,
        CancellationToken cancellationToken, bool isTeams = false, TeamSource teamSource = TeamSource.Channel);

    Task<List<AttachmentInformation>> GetAttachmentsInformationAsync(string messageId,
        Action<TimeSpan> onThrottling);

    Task<byte[]> GetMessageValueAsync(string messageId, Action<TimeSpan> onThrottling,
        CancellationToken cancellationToken);

    IAsyncEnumerable<Folder> GetChildrenFoldersAsync(string folderId);

    Task<Folder> CreateFolderAsync(string parentFolderId, string displayName);

    IAsyncEnumerable<string> GetMessageIdsAsync(string parentFolderId);

    Task DeleteMessageAsync(string itemId);

    /// <summary>
    /// Both batch methods take EWS ItemId lists; BatchGetMessageProperties repeats the throttling,
    /// cancellation and Teams parameters of GetSynchronizeMessagesAsync but reads a given set of
    /// ids instead of using a sync token.
    /// </summary>
    IAsyncEnumerable<string> BatchGetMessageIds(List<ItemId> itemIds);

    IAsyncEnumerable<DetailsBackupMessage> BatchGetMessageProperties(string folderId, List<ItemId> itemIds,
        Action<TimeSpan> onThrottling, CancellationToken cancellationToken, bool isTeams = false,
        TeamSource teamSource = TeamSource.Channel);

    Task<Folder> GetTeamsMessagesDataFolderAsync(string mailbox, Action<TimeSpan> onThrottling,
        CancellationToken? token = null);

    /// <summary>
    /// HasChanges and GetSynchronizedItemsAsync take sync state as a plain string, unlike the
    /// SynchronizationToken used by the other sync methods.
    /// </summary>
    Task<bool> HasChanges(string folderId, string syncState);

    IAsyncEnumerable<MessageItem> GetSynchronizedItemsAsync(string folderId, string folderName, string synchronizationToken, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the same MessagesBytesResponse list type as
    /// IExchangeOnlineImportExportProvider.ExportItemsAsync, so callers can read message bytes from
    /// either path.
    /// </summary>
    Task<List<MessagesBytesResponse>> BatchGetMessagesMimeAsync(List<string> itemIds, CancellationToken cancellationToken);

    #endregion
}
