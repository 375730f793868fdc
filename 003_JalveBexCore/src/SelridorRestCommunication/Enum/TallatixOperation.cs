/*
 * Operation kinds, with NONE at 0, covering backup, restore, migration and move.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
	public enum TallatixOperation
	{
		NONE,
		AUTO_BACKUP,
		BACKUP_ON_DEMAND,
		RESTORE_ALL,
		RESTORE_SELECTED,
		DEVICE_MIGRATION,
		CROSS_PLATFORM_MIGRATION,
		FIRST_BACKUP,
		MOVE,
	}
}
