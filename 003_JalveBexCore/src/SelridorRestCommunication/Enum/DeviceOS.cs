/*
 * Device operating systems, plus the broader MOBILE, DESKTOP and ANY categories.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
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
}
