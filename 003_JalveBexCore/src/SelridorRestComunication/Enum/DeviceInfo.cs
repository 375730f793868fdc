/*
 * Two position-numbered enums: operating system or form factor, ending in ANY, and device status.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum DeviceOS
    {
        ANDROID,
        IOS,
        WINDOWS_PHONE,
        WINDOWS,
        LINUX,
        OSX,
        MOBILE,
        DESKTOP,
        ANY
    }

    public enum DeviceStatus
    {
        LOCKED,
        PENDING_ACTIVATION,
        PROTECTED,
        UNPROTECTED
    }
}
