/*
 * Holds string identifiers for SharePoint list templates, where Contact, Event and Announcement
 * map to plural values, plus a two-member enum that tells list items apart from lists.
 */
namespace JalveBex.Core.Infrastructure.SharePoint
{
    internal static class ListTemplate
    {
        public const string DocumentLibrary = "documentLibrary";
        public const string WebPageLibrary = "webPageLibrary";
        public const string MasterPageCatalog = "masterPageCatalog";
        public const string GenericList = "genericList";
        public const string Contact = "contacts";
        public const string Event = "events";
        public const string Announcement = "announcements";
    }

    internal enum ListType
    {
        ListItem,
        List
    }
}
