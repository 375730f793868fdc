using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum ServiceFeature
    {
        [EnumMember(Value = "EXCHANGE_MAILBOX")]
        EXCHANGE_MAILBOX,
        [EnumMember(Value = "EXCHANGE_CONTACTS")]
        EXCHANGE_CONTACTS,
        [EnumMember(Value = "EXCHANGE_CALENDARS")]
        EXCHANGE_CALENDARS,
        [EnumMember(Value = "EXCHANGE_ARCHIVE_MAILBOX")]
        EXCHANGE_ARCHIVE_MAILBOX,
        [EnumMember(Value = "USER_CHATS")]
        USER_CHATS,
        [EnumMember(Value = "ONEDRIVE")]
        ONEDRIVE,
        [EnumMember(Value = "SHAREPOINT")]
        SHAREPOINT,
        [EnumMember(Value = "SHAREPOINT_DOCUMENT_LIBRARY")]
        SHAREPOINT_DOCUMENT_LIBRARY,
        [EnumMember(Value = "SHAREPOINT_PAGE_LIBRARY")]
        SHAREPOINT_PAGE_LIBRARY,
        [EnumMember(Value = "SHAREPOINT_LIST")]
        SHAREPOINT_LIST,
        [EnumMember(Value = "SHAREPOINT_SITE")]
        SHAREPOINT_SITE,
        [EnumMember(Value = "SHAREPOINT_SITE_DESIGN")]
        SHAREPOINT_SITE_DESIGN,
        [EnumMember(Value = "GROUP")]
        GROUP,
        [EnumMember(Value = "TEAMS")]
        TEAMS,
        [EnumMember(Value = "TEAMS_MEMBERS")]
        TEAMS_MEMBERS,
        [EnumMember(Value = "TEAMS_INSTALLED_APP")]
        TEAMS_INSTALLED_APP,
        [EnumMember(Value = "TEAMS_CONVERSATION")]
        TEAMS_CONVERSATION,
        [EnumMember(Value = "TEAMS_MAILBOX")]
        TEAMS_MAILBOX,
        [EnumMember(Value = "TEAMS_CHANNEL")]
        TEAMS_CHANNEL,
        [EnumMember(Value = "TEAMS_DOCUMENT_LIBRARY")]
        TEAMS_DOCUMENT_LIBRARY,
        [EnumMember(Value = "TEAMS_LIST")]
        TEAMS_LIST,
        [EnumMember(Value = "TEAMS_PAGE_LIBRARY")]
        TEAMS_PAGE_LIBRARY,
    }
}
