/*
 * Holds the same four folder class strings as FolderType, under a separate class for the legacy
 * path.
 */
namespace JalveBex.Core.Office365.Providers;

internal static class FolderTypeLegacy
{
    /// <summary>
    /// Values match FolderType one for one, so a change to either class leaves the two out of step.
    /// </summary>
    public const string Folder = "IPF.Note";
    public const string CalendarFolder = "IPF.Appointment";
    public const string ContactsFolder = "IPF.Contact";
    public const string TasksFolder = "IPF.Task";
}
