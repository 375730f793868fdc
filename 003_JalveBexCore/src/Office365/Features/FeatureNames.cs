/*
 * Feature name strings, written in uppercase with spaces, one for each backup, restore and
 * verification capability across Exchange, OneDrive, SharePoint, Teams, chats and groups; a lookup
 * has to match the text exactly.
 */
namespace JalveBex.Core.Office365.Features;

public static class FeatureNames
{
    /// <summary>
    /// Archive mailbox backup and restore are named apart from the main mailbox ones further down.
    /// </summary>
    public const string ExchangeArchiveBackup = "EXCHANGE ARCHIVE MAILBOX BACKUP";
    public const string ExchangeArchiveRestore = "EXCHANGE ARCHIVE MAILBOX RESTORE";
    public const string ExchangeCalendarsBackup = "EXCHANGE CALENDARS BACKUP";
    public const string ExchangeCalendarsRestore = "EXCHANGE CALENDARS RESTORE";
    public const string ExchangeContactsBackup = "EXCHANGE CONTACTS BACKUP";
    public const string ExchangeContactsRestore = "EXCHANGE CONTACTS RESTORE";
    public const string ExchangeMailboxBackup = "EXCHANGE MAILBOX BACKUP";
    public const string ExchangeMailboxRestore = "EXCHANGE MAILBOX RESTORE";
    public const string OneDriveBackup = "ONEDRIVE BACKUP";
    public const string OneDriveRestore = "ONEDRIVE RESTORE";
    public const string SharePointDocumentLibraryRestore = "SHAREPOINT DOCUMENT LIBRARY RESTORE";
    public const string SharePointListRestore = "SHAREPOINT LIST RESTORE";
    /// <summary>
    /// The value of SharePointLibraryRestore names a page library, so the string sent is SHAREPOINT
    /// PAGE LIBRARY RESTORE, not a plain library name.
    /// </summary>
    public const string SharePointLibraryRestore = "SHAREPOINT PAGE LIBRARY RESTORE";
    public const string SharePointBackup = "SHAREPOINT BACKUP";
    public const string SharePointRestore = "SHAREPOINT RESTORE";
    public const string SharePointSiteRestore = "SHAREPOINT SITE RESTORE";
    public const string DataVerification = "DATA VERIFICATION";
    public const string TeamsBackup = "TEAMS BACKUP";
    /// <summary>
    /// User chats have their own backup and restore names, separate from the Teams ones.
    /// </summary>
    public const string UserChatsBackup = "USER CHATS BACKUP";
    public const string UserChatsRestore = "USER CHATS RESTORE";
    public const string TeamsRestore = "TEAMS RESTORE";
    public const string TeamsChannelRestore = "TEAMS CHANNEL RESTORE";
    /// <summary>
    /// The value is plural, TEAMS MEMBERS RESTORE, though the member name is singular.
    /// </summary>
    public const string TeamsMemberRestore = "TEAMS MEMBERS RESTORE";
    public const string TeamsPageLibraryRestore = "TEAMS PAGE LIBRARY RESTORE";
    public const string TeamsListRestore = "TEAMS LIST RESTORE";
    public const string TeamsDocumentLibraryRestore = "TEAMS DOCUMENT LIBRARY RESTORE";
    /// <summary>
    /// GroupBackup has no matching restore name here.
    /// </summary>
    public const string GroupBackup = "GROUP BACKUP";
}
