/*
 * Kinds of backed-up elements, from contacts and email through SharePoint libraries, lists, pages
 * and sites.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    /// <summary>
    /// StringEnumConverter writes and reads members by name, so renaming a member changes its JSON
    /// value, while reordering members leaves the JSON unchanged.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FileType
    {
        CONTACT,
        CALENDAR,
        FILE,
        DIRECTORY,
        THUMBNAIL,
        METADATA,
        LOGS,
        NOT_DEFINED,
        EMAIL,
        OFFICE365_CALENDAR,
        OFFICE365_CALENDAR_EVENT,
        CONTACT_V2,
        SHAREPOINT_LIB_FILE,
        SHAREPOINT_LIB_DIRECTORY,
        SHAREPOINT_LIST,
        SHAREPOINT_LIST_ITEM,
        SHAREPOINT_PAGE_FILE,
        SHAREPOINT_PAGE_DIRECTORY,
        SHAREPOINT_PAGE_ASSET,
        SHAREPOINT_PAGE_ASSET_DIRECTORY,
        SHAREPOINT_SUBSITE_DIR,
        ARCHIVE_DIRECTORY,
        SHAREPOINT_SITE,
        SHAREPOINT_SITE_GROUP_USER,
    }
}
