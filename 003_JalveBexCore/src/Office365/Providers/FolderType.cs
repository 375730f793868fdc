/*
 * Exchange folder class strings that mark mail, calendar, contact and task folders.
 */
namespace JalveBex.Core.Office365.Providers;

internal static class FolderType
{
    /// <summary>
    /// The IPF values differ only in their suffix, so an exact compare is needed to tell the folder
    /// kinds apart.
    /// </summary>
    public const string Folder = "IPF.Note";
    public const string CalendarFolder = "IPF.Appointment";
    public const string ContactsFolder = "IPF.Contact";
    public const string TasksFolder = "IPF.Task";
}
