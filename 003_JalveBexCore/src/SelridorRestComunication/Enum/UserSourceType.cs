/*
 * User source kinds LOCAL, LDAP and MDM; LOCAL is 0 and the default.
 */
namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum UserSourceType
    {
        LOCAL,
        LDAP,
        MDM
    }
}
