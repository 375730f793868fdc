/*
 * Operation kinds numbered by position; NONE is 0, so default and unset fields read as NONE.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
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
        MOVE
    }
}
