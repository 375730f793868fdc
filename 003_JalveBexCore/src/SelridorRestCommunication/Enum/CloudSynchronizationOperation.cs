/*
 * Assign or unassign operation for cloud synchronization; ASSIGN is 0 and UNASSIGN is 1.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum CloudSynchronizationOperation
    {
        ASSIGN,
        UNASSIGN
    }
}
