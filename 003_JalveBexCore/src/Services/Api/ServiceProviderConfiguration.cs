/*
 * Builds Microsoft Graph connection settings from a task's service configuration. The service GUID
 * and name may be null, but the settings block and the client id, secret and tenant entries are
 * required, and a missing one makes the constructor throw.
 */
using JalveBex.Core.Cloud.Models;

namespace JalveBex.Core.Services.Api;

public class ServiceProviderConfiguration : IServiceProviderConfiguration
{
    public ServiceProviderConfiguration(TaskSettingsDTO settingsDto)
    {
        ServiceGuid = settingsDto.ServiceConfig?.Service?.Guid;
        ServiceName = settingsDto.ServiceConfig?.Service?.Name;
        
        ArgumentNullException.ThrowIfNull(settingsDto.ServiceConfig?.Settings, "settingsDto.ServiceConfig?.Settings");

        ClientId = GetCredentialSettingValue(settingsDto.ServiceConfig.Settings, ServiceSettingKey.OAuthClientID);
        ClientSecret = GetCredentialSettingValue(settingsDto.ServiceConfig.Settings, ServiceSettingKey.OAuthSecret);
        TenantId = GetCredentialSettingValue(settingsDto.ServiceConfig.Settings, ServiceSettingKey.OAuthDomain);

        GraphAddress = "https://graph.microsoft.com";
    }
    
    /// <summary>
    /// Can fail in several ways: a null credentials list throws ArgumentNullException, an absent
    /// key throws ArgumentException, and a matching entry with a null value throws
    /// InvalidOperationException; SingleOrDefault also throws if the key appears more than once.
    /// </summary>
    private static string GetCredentialSettingValue(ServiceSettingDTO setting, ServiceSettingKey key)
    {
        ArgumentNullException.ThrowIfNull(setting.CredentialsList, "setting.CredentialsList");

        var settingValue = setting.CredentialsList
            .SingleOrDefault(dto => dto.SettingKey == key);

        if (settingValue == null)
            throw new ArgumentException(key + " not found in task settings");

        return settingValue.SettingValue ?? throw new InvalidOperationException("Missing settings");
    }

    public string? ServiceGuid { get; }

    public string? ServiceName { get; }
    
    public string? ClientId { get; }

    public string? ClientSecret { get; }

    public string? GraphAddress { get; }

    public string? TenantId { get; }

    public string? UserName { get; }

    public string? UserPassword { get; }
}
