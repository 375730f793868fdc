/*
 * Two platforms: DESKTOP is 0 and MOBILE is 1.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum Platform
    {
        DESKTOP,
        MOBILE
    }
}
