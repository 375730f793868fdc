/*
 * Action kinds for Tallatix: BACKUP or DELETE, numbered 0 and 1.
 */
namespace JalveBex.Core.Enums
{
    public enum TallatixAction
    {
        BACKUP,
        DELETE
    }
}
