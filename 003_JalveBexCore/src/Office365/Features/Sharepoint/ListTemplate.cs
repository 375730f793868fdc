/*
 * Maps SharePoint list template kinds to camel-case string identifiers. Most values match their
 * constant's name, but Contact, Event and Announcement map to plural strings.
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

internal static class ListTemplate
{
  public const string DocumentLibrary = "documentLibrary";
  public const string WebPageLibrary = "webPageLibrary";
  public const string MasterPageCatalog = "masterPageCatalog";
  public const string GenericList = "genericList";
  public const string Contact = "contacts";
  public const string Event = "events";
  public const string Announcement = "announcements";
  public const string TasksWithTimelineAndHierarchy = "tasksWithTimelineAndHierarchy";
}
