/*
 * Details for import tasks. Boolean-as-string service config entries say whether sites, groups,
 * users and teams are imported. A user filter is read from the "filterUser" setting.
 */
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.TaskDetails;

class ImportTaskDetails : Office365TaskDetails, IImportTaskDetails
{
    internal class UserFilterFields : IImportTaskDetails.IUserFilter
    {
        public List<string> UsageLocation { get; init; }
        public List<string> Country { get; init; }
        public List<string> OfficeLocation { get; init; }
    }

    public ImportTaskDetails(TaskDetailsDTO taskDetails, Configuration configuration) : base(taskDetails, configuration)
    {
        // Returns null when no "filterUser" entry exists. SingleOrDefault throws if there are two.
        // The cast throws if the value is not an IUserFilter.
        UserFilter = (IImportTaskDetails.IUserFilter)Settings.ServiceConfig.Settings.SingleOrDefault(w => w.Key.Name == "filterUser")?.Value;
    }

    public bool ImportSites => IsImportRequired("importSites");

    public bool ImportGroups => IsImportRequired("importGroups");

    public bool ImportUsers => IsImportRequired("importUsers");

    public bool ImportTeams => IsImportRequired("importTeams");

    public IImportTaskDetails.IUserFilter UserFilter { get; }

    /// <summary>
    /// Matches key names case-sensitively. A missing entry gives false. bool.Parse accepts "True"
    /// or "false" in any case, throws FormatException on other text, and the cast throws on a
    /// non-string value.
    /// </summary>
    private bool IsImportRequired(string importName)
    {
        var optionSetting = Settings?.ServiceConfig.Settings?.FirstOrDefault(settingValue => settingValue.Key.Name == importName);

        return optionSetting != null && bool.Parse((string)optionSetting.Value);
    }
}
