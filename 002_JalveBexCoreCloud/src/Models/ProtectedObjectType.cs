using System.Runtime.Serialization;
namespace JalveBex.Core.Cloud.Models
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Kiota", "1.0.0")]
    public enum ProtectedObjectType
    {
        [EnumMember(Value = "CONTACT_V2")]
        CONTACT_V2,
        [EnumMember(Value = "ROOT")]
        ROOT,
        [EnumMember(Value = "FILE")]
        FILE,
        [EnumMember(Value = "DIRECTORY")]
        DIRECTORY,
        [EnumMember(Value = "EMAIL")]
        EMAIL,
        [EnumMember(Value = "OFFICE365_CALENDAR")]
        OFFICE365_CALENDAR,
        [EnumMember(Value = "OFFICE365_CALENDAR_EVENT")]
        OFFICE365_CALENDAR_EVENT,
        [EnumMember(Value = "CONTACT_LISTS_DIRECTORY")]
        CONTACT_LISTS_DIRECTORY,
        [EnumMember(Value = "CONTACT_LISTS")]
        CONTACT_LISTS,
        [EnumMember(Value = "TEAMS_RESTORE")]
        TEAMS_RESTORE,
        [EnumMember(Value = "TEAMS_GROUP")]
        TEAMS_GROUP,
        [EnumMember(Value = "GROUP")]
        GROUP,
        [EnumMember(Value = "SHAREPOINT_SITE")]
        SHAREPOINT_SITE,
        [EnumMember(Value = "SHAREPOINT_SITE_NAVIGATION")]
        SHAREPOINT_SITE_NAVIGATION,
        [EnumMember(Value = "SHAREPOINT_SITE_GROUP_USER")]
        SHAREPOINT_SITE_GROUP_USER,
        [EnumMember(Value = "SHAREPOINT_LIB_FILE")]
        SHAREPOINT_LIB_FILE,
        [EnumMember(Value = "SHAREPOINT_LIB_DIRECTORY")]
        SHAREPOINT_LIB_DIRECTORY,
        [EnumMember(Value = "SHAREPOINT_LIST")]
        SHAREPOINT_LIST,
        [EnumMember(Value = "SHAREPOINT_LIST_ITEM")]
        SHAREPOINT_LIST_ITEM,
        [EnumMember(Value = "SHAREPOINT_LIST_TEMPLATE")]
        SHAREPOINT_LIST_TEMPLATE,
        [EnumMember(Value = "SHAREPOINT_PAGE_DIRECTORY")]
        SHAREPOINT_PAGE_DIRECTORY,
        [EnumMember(Value = "SHAREPOINT_PAGE_FILE")]
        SHAREPOINT_PAGE_FILE,
        [EnumMember(Value = "SHAREPOINT_PAGE_ASSET")]
        SHAREPOINT_PAGE_ASSET,
        [EnumMember(Value = "SHAREPOINT_PAGE_ASSET_DIRECTORY")]
        SHAREPOINT_PAGE_ASSET_DIRECTORY,
        [EnumMember(Value = "SHAREPOINT_SUBSITE_DIR")]
        SHAREPOINT_SUBSITE_DIR,
        [EnumMember(Value = "SHAREPOINT_SITE_DESIGN")]
        SHAREPOINT_SITE_DESIGN,
        [EnumMember(Value = "SHAREPOINT_PLAN")]
        SHAREPOINT_PLAN,
        [EnumMember(Value = "SHAREPOINT_PLAN_ITEM")]
        SHAREPOINT_PLAN_ITEM,
        [EnumMember(Value = "ARCHIVE_EMAIL")]
        ARCHIVE_EMAIL,
        [EnumMember(Value = "ARCHIVE_DIRECTORY")]
        ARCHIVE_DIRECTORY,
        [EnumMember(Value = "USER_CHAT_DIRECTORY")]
        USER_CHAT_DIRECTORY,
        [EnumMember(Value = "USER_CHAT_MEMBER_ITEM")]
        USER_CHAT_MEMBER_ITEM,
        [EnumMember(Value = "USER_CHAT_TAB_ITEM")]
        USER_CHAT_TAB_ITEM,
        [EnumMember(Value = "USER_CHAT_FILE_ITEM")]
        USER_CHAT_FILE_ITEM,
        [EnumMember(Value = "USER_CHAT_MESSAGE_ITEM")]
        USER_CHAT_MESSAGE_ITEM,
        [EnumMember(Value = "TEAMS_MEMBER_DIRECTORY")]
        TEAMS_MEMBER_DIRECTORY,
        [EnumMember(Value = "TEAMS_MEMBER_ITEM")]
        TEAMS_MEMBER_ITEM,
        [EnumMember(Value = "TEAMS_INSTALLED_APP_DIRECTORY")]
        TEAMS_INSTALLED_APP_DIRECTORY,
        [EnumMember(Value = "TEAMS_INSTALLED_APP_ITEM")]
        TEAMS_INSTALLED_APP_ITEM,
        [EnumMember(Value = "TEAMS_CHAT_DIRECTORY")]
        TEAMS_CHAT_DIRECTORY,
        [EnumMember(Value = "TEAMS_CHAT_MEMBER_ITEM")]
        TEAMS_CHAT_MEMBER_ITEM,
        [EnumMember(Value = "TEAMS_CHAT_TAB_ITEM")]
        TEAMS_CHAT_TAB_ITEM,
        [EnumMember(Value = "TEAMS_CHAT_FILE_ITEM")]
        TEAMS_CHAT_FILE_ITEM,
        [EnumMember(Value = "TEAMS_MESSAGE_DIRECTORY")]
        TEAMS_MESSAGE_DIRECTORY,
        [EnumMember(Value = "TEAMS_MESSAGE_ITEM")]
        TEAMS_MESSAGE_ITEM,
        [EnumMember(Value = "TEAMS_CHANNEL_DIRECTORY")]
        TEAMS_CHANNEL_DIRECTORY,
        [EnumMember(Value = "TEAMS_CHANNEL_TAB_ITEM")]
        TEAMS_CHANNEL_TAB_ITEM,
        [EnumMember(Value = "TEAMS_CHANNEL_MEMBER_ITEM")]
        TEAMS_CHANNEL_MEMBER_ITEM,
        [EnumMember(Value = "TEAMS_CHANNEL_FILE_ITEM")]
        TEAMS_CHANNEL_FILE_ITEM,
        [EnumMember(Value = "TEAMS_LIB_FILE")]
        TEAMS_LIB_FILE,
        [EnumMember(Value = "TEAMS_LIB_DIRECTORY")]
        TEAMS_LIB_DIRECTORY,
        [EnumMember(Value = "TEAMS_LIST_DIRECTORY")]
        TEAMS_LIST_DIRECTORY,
        [EnumMember(Value = "TEAMS_LIST_ITEM")]
        TEAMS_LIST_ITEM,
        [EnumMember(Value = "TEAMS_LIST_TEMPLATE")]
        TEAMS_LIST_TEMPLATE,
        [EnumMember(Value = "TEAMS_PAGE_FILE")]
        TEAMS_PAGE_FILE,
        [EnumMember(Value = "TEAMS_PAGE_DIRECTORY")]
        TEAMS_PAGE_DIRECTORY,
        // The names the agent's code reads.
        [EnumMember(Value = "FILE")]
        File = FILE,
        [EnumMember(Value = "FILE")]
        OneDriveV4File = FILE,
        [EnumMember(Value = "DIRECTORY")]
        Folder = DIRECTORY,
        [EnumMember(Value = "ARCHIVE_DIRECTORY")]
        Archive = ARCHIVE_DIRECTORY,
        [EnumMember(Value = "ARCHIVE_EMAIL")]
        Message = ARCHIVE_EMAIL,
        [EnumMember(Value = "CONTACT_LISTS_DIRECTORY")]
        eExchangeContactLists = CONTACT_LISTS_DIRECTORY,
        [EnumMember(Value = "CONTACT_LISTS_DIRECTORY")]
        ContactList = CONTACT_LISTS_DIRECTORY,
        [EnumMember(Value = "CONTACT_LISTS")]
        eExchangeContactList = CONTACT_LISTS,
        [EnumMember(Value = "SHAREPOINT_SITE")]
        SharepointSite = SHAREPOINT_SITE,
        [EnumMember(Value = "SHAREPOINT_SITE")]
        Site = SHAREPOINT_SITE,
        [EnumMember(Value = "SHAREPOINT_LIB_DIRECTORY")]
        DocumentCollection = SHAREPOINT_LIB_DIRECTORY,
        [EnumMember(Value = "SHAREPOINT_PAGE_DIRECTORY")]
        sharepoint_doc_library = SHAREPOINT_PAGE_DIRECTORY,
        [EnumMember(Value = "SHAREPOINT_PAGE_FILE")]
        sharepoint_page = SHAREPOINT_PAGE_FILE,
        // A team site's pages, as the page library backup keeps them for a team too.
        [EnumMember(Value = "SHAREPOINT_PAGE_DIRECTORY")]
        sharepoint_drive = SHAREPOINT_PAGE_DIRECTORY,
        [EnumMember(Value = "SHAREPOINT_PAGE_FILE")]
        sharepoint_site_page = SHAREPOINT_PAGE_FILE,
        [EnumMember(Value = "USER_CHAT_DIRECTORY")]
        TeamsUserChat = USER_CHAT_DIRECTORY,
        [EnumMember(Value = "TEAMS_CHAT_DIRECTORY")]
        TeamUserChat = TEAMS_CHAT_DIRECTORY,
        // The messages of a chat are the files the chat backup sends.
        [EnumMember(Value = "FILE")]
        TeamsUserChatMessages = FILE,
        [EnumMember(Value = "TEAMS_MESSAGE_DIRECTORY")]
        TeamsMessage = TEAMS_MESSAGE_DIRECTORY,
        [EnumMember(Value = "TEAMS_MESSAGE_DIRECTORY")]
        TeamsChannelMessages = TEAMS_MESSAGE_DIRECTORY,
        // The "teamsMessages" container of a channel's messages read from the mailbox, as the one read from Graph.
        [EnumMember(Value = "TEAMS_MESSAGE_DIRECTORY")]
        TeamsMessages = TEAMS_MESSAGE_DIRECTORY,
        [EnumMember(Value = "TEAMS_MEMBER_ITEM")]
        TeamsMember = TEAMS_MEMBER_ITEM,
        [EnumMember(Value = "TEAMS_CHANNEL_DIRECTORY")]
        TeamsChannel = TEAMS_CHANNEL_DIRECTORY,
        [EnumMember(Value = "DIRECTORY")]
        OneDrive = DIRECTORY,
        [EnumMember(Value = "OFFICE365_CALENDAR")]
        ExcCalendarContainer = OFFICE365_CALENDAR,
        [EnumMember(Value = "OFFICE365_CALENDAR_EVENT")]
        ExcEvent = OFFICE365_CALENDAR_EVENT,
        [EnumMember(Value = "GROUP")]
        Group = GROUP,
        [EnumMember(Value = "TEAMS_GROUP")]
        Team = TEAMS_GROUP,
        [EnumMember(Value = "TEAMS_GROUP")]
        MSTeams = TEAMS_GROUP,
        [EnumMember(Value = "TEAMS_CHANNEL_DIRECTORY")]
        Channel = TEAMS_CHANNEL_DIRECTORY,
        [EnumMember(Value = "TEAMS_LIB_DIRECTORY")]
        TeamsFile = TEAMS_LIB_DIRECTORY,
        [EnumMember(Value = "TEAMS_MEMBER_DIRECTORY")]
        TEAMS_MEMBERS = TEAMS_MEMBER_DIRECTORY,
        [EnumMember(Value = "DIRECTORY")]
        FOLDER = DIRECTORY,
        // A channel's tabs are kept in a plain directory, each tab a container of its own.
        [EnumMember(Value = "DIRECTORY")]
        TeamsChannelTabs = DIRECTORY,
        [EnumMember(Value = "TEAMS_CHANNEL_TAB_ITEM")]
        TeamsChannelTab = TEAMS_CHANNEL_TAB_ITEM,
        [EnumMember(Value = "TEAMS_CHANNEL_MEMBER_ITEM")]
        TeamsChannelMember = TEAMS_CHANNEL_MEMBER_ITEM,
        [EnumMember(Value = "TEAMS_MESSAGE_DIRECTORY")]
        Conversation = TEAMS_MESSAGE_DIRECTORY,
        [EnumMember(Value = "TEAMS_MESSAGE_ITEM")]
        TeamsChannelMessage = TEAMS_MESSAGE_ITEM,
    }
}
