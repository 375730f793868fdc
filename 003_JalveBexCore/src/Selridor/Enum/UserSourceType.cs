/*
 * User account origins: local, LDAP or MDM; LOCAL is zero.
 */
namespace JalveBex.Core.Selridor.Enum;

public enum UserSourceType
{
  LOCAL,
  LDAP,
  MDM,
}
