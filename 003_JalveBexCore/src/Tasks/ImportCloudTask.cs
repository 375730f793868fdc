/*
 * Import task that reads, from the service configuration in the settings, a user filter and one
 * flag each for importing sites, groups, users and teams. Settings must be present or the
 * constructor throws.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.Mappers;
using TaskSettingsDTO = JalveBex.Core.Cloud.Models.TaskSettingsDTO;

namespace JalveBex.Core.Tasks;

public class ImportCloudTask : CloudTask, IImportCloudTask
{
    public ImportCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration) {
        ArgumentNullException.ThrowIfNull(taskDto.Settings, nameof(taskDto.Settings));
        UserFilter = CloudMapper.Map(taskDto.Settings.ServiceConfig?.Settings?.ConfigFilterUser);
        ImportSites = IsImportRequired(taskDto.Settings, ServiceSettingKey.SITE);
        ImportGroups = IsImportRequired(taskDto.Settings, ServiceSettingKey.GROUP);
        ImportUsers = IsImportRequired(taskDto.Settings, ServiceSettingKey.USER);
        ImportTeams = IsImportRequired(taskDto.Settings, ServiceSettingKey.TEAM);
    }

    public bool ImportSites { get; }
    public bool ImportGroups { get; }
    public bool ImportUsers { get; }
    public bool ImportTeams { get; }
    public IImportCloudTask.IUserFilter UserFilter { get; }

    /// <summary>
    /// True only when exactly one entry has the key and its value parses as true, such as "True";
    /// no entry gives false, two entries with the key make SingleOrDefault throw, and a value like
    /// "yes" makes bool.Parse throw.
    /// </summary>
    private static bool IsImportRequired(TaskSettingsDTO settingsDto, ServiceSettingKey key)
    {
        var entityImport = settingsDto.ServiceConfig?.Settings?.EntityImportList?
            .SingleOrDefault(x => x.SettingKey == key);

        return entityImport != null && bool.Parse(entityImport.SettingValue);
    }

    public class UserFilterImpl : IImportCloudTask.IUserFilter
    {
        public required List<string> UsageLocation { get; init; }
        public required List<string> Country { get; init; }
        public required List<string> OfficeLocation { get; init; }
    }
}
