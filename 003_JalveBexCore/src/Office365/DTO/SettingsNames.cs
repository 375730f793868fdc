/*
 * Holds the string keys for Office 365 credentials, tenant and the four import switches, so code
 * that uses these constants spells each setting key the same way.
 */
namespace JalveBex.Core.Office365.DTO;
public static class SettingsNames
{
  public const string ClientId = "clientId";
  public const string ClientSecret = "clientSecret";
  public const string TenantId = "tenantId";
  public const string Username = "username";
  public const string UserPassword = "userPassword";
  public const string ImportUsers = "importUsers";
  public const string ImportSites = "importSites";
  public const string ImportGroups = "importGroups";
  public const string ImportTeams = "importTeams";
}
