/*
 * Kinds of items described in metadata, covering mail, contacts, calendars, files, SharePoint,
 * Teams, chats and groups. StringEnumConverter writes and reads member names, so renaming a member
 * changes the JSON, while adding one leaves existing names intact.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.Enum
{
    /// <summary>
    /// Represents a valid file type for metadata
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FileType
    {
        /// <summary>
        /// Without explicit values, numeric use depends on declaration order, so new members belong
        /// at the end.
        /// </summary>
        CONTACT,
        CALENDAR,
        FILE,
        DIRECTORY,
        THUMBNAIL,
        METADATA,
        LOGS,
        /// <summary>
        /// NOT_DEFINED is not first, so it is not the default; default(FileType) is CONTACT.
        /// </summary>
        NOT_DEFINED,
        EMAIL,
        OFFICE365_CALENDAR,
        OFFICE365_CALENDAR_EVENT,
        /// <summary>
        /// CONTACT_V2 sits beside CONTACT, so both names stay valid in JSON.
        /// </summary>
        CONTACT_V2,
        SHAREPOINT_LIB_FILE,
        SHAREPOINT_LIB_DIRECTORY,
        SHAREPOINT_LIST,
        SHAREPOINT_LIST_ITEM,
        SHAREPOINT_LIST_TEMPLATE,
        SHAREPOINT_PAGE_FILE,
        SHAREPOINT_PAGE_DIRECTORY,
        SHAREPOINT_PAGE_ASSET,
        SHAREPOINT_PAGE_ASSET_DIRECTORY,
        SHAREPOINT_SUBSITE_DIR,
        ARCHIVE_DIRECTORY,
        SHAREPOINT_SITE,
        SHAREPOINT_SITE_GROUP_USER,
        SHAREPOINT_SITE_NAVIGATION,
        SHAREPOINT_SITE_DESIGN,
        TEAMS_GROUP,
        TEAMS_GROUP_SITE,
        TEAMS_BACKUP,
        TEAMS_RESTORE,
        TEAMS_MEMBER_DIRECTORY,
        TEAMS_MEMBER_ITEM,
        TEAMS_INSTALLED_APP_DIRECTORY,
        TEAMS_INSTALLED_APP_ITEM,
        USER_CHAT_DIRECTORY,
        USER_CHAT_MESSAGE_ITEM,
        USER_CHAT_MEMBER_ITEM,
        USER_CHAT_TAB_ITEM,
        USER_CHAT_FILE_ITEM,
        TEAMS_MESSAGE_DIRECTORY,
        TEAMS_MESSAGE_ITEM,
        TEAMS_CHANNEL_DIRECTORY,
        TEAMS_CHANNEL_TAB_ITEM,
        TEAMS_CHANNEL_MEMBER_ITEM,
        TEAMS_CHANNEL_FILE_ITEM,
        TEAMS_LIB_FILE,
        TEAMS_LIB_DIRECTORY,
        TEAMS_LIST_DIRECTORY,
        TEAMS_LIST_ITEM,
        TEAMS_LIST_TEMPLATE,
        TEAMS_PAGE_FILE,
        TEAMS_PAGE_DIRECTORY,
        CONTACT_LISTS,
        CONTACT_LISTS_DIRECTORY,
        GROUP
    }
}
