/*
 * Operations a task can perform; NONE is 0 and each later member counts up by one.
 */
namespace JalveBex.Core.Selridor.Enum
{
    public enum TallatixOperation
    {
        NONE = 0,
        AUTO_BACKUP,
        BACKUP_ON_DEMAND,
        RESTORE_ALL,
        RESTORE_SELECTED,
        DEVICE_MIGRATION,
        CROSS_PLATFORM_MIGRATION,
        FIRST_BACKUP,
        MOVE
    }
}
