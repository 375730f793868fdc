/*
 * Assign or unassign operation for service synchronization, with ASSIGN as 0.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum ServiceSynchronizationOperation
    {
        ASSIGN,
        UNASSIGN
    }
}
