/*
 * Setting keys, in camelCase, for reading tenant credentials and import switches from a settings
 * store.
 */
namespace JalveBex.Core.Office365.DTO.Constants;

public static class SettingsNames
{
    public const string ClientId = "clientId";
    public const string ClientSecret = "clientSecret";
    public const string TenantId = "tenantId";
    public const string Username = "username";
    public const string UserPassword = "userPassword";
    
    /// <summary>
    /// The four import keys are separate entries, one for each of users, sites, groups and teams.
    /// </summary>
    public const string ImportUsers = "importUsers";
    public const string ImportSites = "importSites";
    public const string ImportGroups = "importGroups";
    public const string ImportTeams = "importTeams";
}
