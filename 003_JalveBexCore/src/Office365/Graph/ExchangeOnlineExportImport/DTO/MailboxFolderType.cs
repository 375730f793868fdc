/*
 * Folder class strings for mail, calendar, contact and task folders, in the same form as the Type
 * field of MailboxFolder.
 */
namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;

public static class MailboxFolderType
{
	public const string Folder = "IPF.Note";
	public const string CalendarFolder = "IPF.Appointment";
	public const string ContactsFolder = "IPF.Contact";
	public const string TasksFolder = "IPF.Task";
}
