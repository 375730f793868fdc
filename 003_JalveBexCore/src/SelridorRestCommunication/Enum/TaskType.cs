/*
 * Nine task categories; USER is 0 and is the default task type in IUsers.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
	public enum TaskType
	{
		USER,
		SYNCHRONIZATION,
		IMPORT,
		SITE,
		VERIFICATION,
		DELETE,
		RETENTION,
		DOWNLOAD,
		DATA_VERIFICATION,
	}
}
