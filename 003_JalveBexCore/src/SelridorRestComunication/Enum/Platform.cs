/*
 * Platform kinds; DESKTOP is 0 and the default, MOBILE is 1.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum Platform
    {
        DESKTOP,
        MOBILE
    }
}
