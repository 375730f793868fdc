/*
 * Well-known mail folder names in alphabetical order, so Archive is 0 and SyncIssues is 13.
 */
namespace JalveBex.Core.Office365.DTO.Exchange.Enum;

public enum WellKnownMailFolderName
{
    Archive,
    Clutter,
    ConversationHistory,
    DeletedItems,
    Drafts,
    Inbox,
    JunkEmail,
    MsgFolderRoot,
    Outbox,
    RecoverableItemsDeletions,
    Scheduled,
    SearchFolders,
    SentItems,
    SyncIssues
}
