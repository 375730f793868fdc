/*
 * Assign or unassign operations; ASSIGN is 0 and UNASSIGN 1 by position.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum CloudSynchronizationOperation
    {
        ASSIGN,
        UNASSIGN
    }
}
