/*
 * Where a user comes from: local, LDAP or MDM.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum UserSourceType
    {
        LOCAL,
        LDAP,
        MDM
    }
}
