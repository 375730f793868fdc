/*
 * Device platform kinds, including the MOBILE, DESKTOP and ANY groupings, valued 0 to 8.
 */
namespace JalveBex.Core.Selridor.Enum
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
