/*
 * Base details for Microsoft 365 tasks, built from a TaskDetailsDTO. Settings are cast to the
 * task's settings type; options, agent config and property bags are copied; then a Graph config is
 * derived from this object and the configuration. Client credentials and tenant come from named
 * service-config settings matched without regard to case. Required settings throw when missing or
 * empty, and optional ones return null. The staging path and storage configs come from the
 * additional-properties dictionary and throw when absent. The non-generic subclass fixes the
 * settings type to MicrosoftTaskSettingsDTO.
 */
using JalveBex.Core.DTO.Config;
using OptionsDTO = JalveBex.Core.DTO.TaskOptionsDTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;

namespace JalveBex.Core.Office365.TaskDetails;

class Office365TaskDetails<TSettings> : JalveBex.Core.Selridor.TaskDetails.TaskDetails, IOffice365TaskDetails
    where TSettings : MicrosoftTaskSettingsDTO
{
    protected Office365TaskDetails(TaskDetailsDTO taskDetails, Configuration config) : base(taskDetails)
    {
        Settings = taskDetails.Settings as TSettings;
        TaskConfig = taskDetails.AgentConfig;
        AdditionalProperties = taskDetails.AdditionalProperties;
        Options = taskDetails.Options;
        OptionalProperties = taskDetails.Settings.OptionalProperties;
        // Receives this, so it runs after the other properties have been assigned.
        GraphConfig = MSGraphConfig.ToMsGraphConfig(this, config);
    }

    public override string? FeatureName => Settings?.ServiceFeature?.Name;
    public override string? FeatureId => Settings?.ServiceFeature?.Guid;

    public TSettings Settings { get; }
    public OptionsDTO Options { get; }

    public string? ServiceName => Settings?.ServiceConfig.Service.Name;
    public string? ServiceGuid => Settings?.ServiceConfig.Guid;

    public string ClientId => GetSettingValue("clientId");
    public string ClientSecret => GetSettingValue("clientSecret");
    public string GraphAddress => "https://graph.microsoft.com";
    public string TenantId => GetSettingValue("tenantId");
    public string? UserName => GetOptionalSettingsValue("username");
    public string? UserPassword => GetOptionalSettingsValue("userPassword");

    public string? FeatureContainerGuid => Settings?.FeatureContainerGuid;

    public IReadOnlyDictionary<string, string>? OptionalProperties { get; set; }

    public Dictionary<AdditionalProperties, object>? AdditionalProperties { get; set; }

    /// <summary>
    /// A missing key gives a default pair with a null Value. That, a null dictionary or a
    /// non-string value all end in ArgumentNullException. SingleOrDefault also throws on duplicate
    /// matches.
    /// </summary>
    public string StagePath =>
        AdditionalProperties
            ?.SingleOrDefault(w => w.Key == JalveBex.Core.Selridor.Enum.AdditionalProperties.STAGING_PATH)
            .Value as string ?? throw new ArgumentNullException("STAGING_PATH", "Parameter is not set for task");

    public List<string> StorageConfigs =>
        AdditionalProperties
            ?.SingleOrDefault(w => w.Key == JalveBex.Core.Selridor.Enum.AdditionalProperties.STORAGE_CONFIGS)
            .Value as List<string> ?? throw new ArgumentNullException("STORAGE_CONFIGS", "Parameter is not set for task");

    public MSGraphConfig GraphConfig { get; private set; }
    public TaskAgentConfig? TaskConfig { get; }

    private string GetSettingValue(string settingName)
    {
        return GetSettingValue(Settings?.ServiceConfig.Settings, settingName);
    }

    private string? GetOptionalSettingsValue(string settingName)
    {
        return GetOptionalSettingsValue(Settings?.ServiceConfig.Settings, settingName);
    }

    /// <summary>
    /// Example: "clientId" stored as "" or absent throws ArgumentException "clientId not found in
    /// task settings".
    /// </summary>
    private static string GetSettingValue(List<SettingValue>? settingValues, string settingName)
    {
        var value = GetOptionalSettingsValue(settingValues, settingName);

        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException(settingName + " not found in task settings");
        }

        return value;
    }

    /// <summary>
    /// Matches the setting name ignoring case and takes the first match. A non-string value makes
    /// the cast throw.
    /// </summary>
    private static string? GetOptionalSettingsValue(List<SettingValue>? settingValues, string settingName)
    {
        string? value = null;

        var setting = settingValues?.FirstOrDefault(v => StringComparer.OrdinalIgnoreCase.Equals(v.Key.Name, settingName));
        if (setting is not null)
        {
            value = (string)setting.Value;
        }

        return value;
    }
}

class Office365TaskDetails : Office365TaskDetails<MicrosoftTaskSettingsDTO>
{
    public Office365TaskDetails(TaskDetailsDTO taskDetails, Configuration configuration) : base(taskDetails, configuration)
    {
    }
}
