/*
 * Enumerates kinds of stored items. The StringEnumConverter attribute makes Json.NET write and
 * read members by name, such as "SHAREPOINT_LIST", so renaming a member changes the JSON text,
 * while reordering changes only numeric values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestComunication.Enum
{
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
        SHAREPOINT_PAGE_ASSET_DIRECTORY
    }
}
