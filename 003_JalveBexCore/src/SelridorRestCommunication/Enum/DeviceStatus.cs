/*
 * Four device protection states, valued 0 to 3 by declaration order.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum DeviceStatus
    {
        LOCKED,
        PENDING_ACTIVATION,
        PROTECTED,
        UNPROTECTED
    }
}
