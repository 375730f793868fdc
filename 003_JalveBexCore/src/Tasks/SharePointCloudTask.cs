/*
 * SharePoint site task built either from a TaskDTO, which must carry a site guid, or from a Teams
 * task, whose site guid it reuses while sharing base state. Only the DTO path keeps the settings,
 * so for a task made from a Teams task Site is null, setting it does nothing, and GroupGuid is
 * null.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using TaskSettingsDTO = JalveBex.Core.Cloud.Models.TaskSettingsDTO;

namespace JalveBex.Core.Tasks;

public class SharePointCloudTask : CloudTask, ISharePointCloudTask
{
    private readonly TaskSettingsDTO _settings;
    public SharePointCloudTask(ITeamsCloudTask teamsTask) : base(teamsTask)
    {
        SiteGuid = teamsTask.SiteGuid;
    }
    public SharePointCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration) {
        _settings = taskDto.Settings;
        var siteGuid = taskDto.Settings?.Site?.Guid;
        if(siteGuid is null) {
            throw new InvalidOperationException("Missing site guid");
        }
        SiteGuid = siteGuid;
        GroupGuid = taskDto.Settings?.Site?.GroupGuid;
    }
    public string SiteGuid { get; }
    public string? SiteExternalSourceId
    {
        get
        {
            // A site id from SiteStatus wins over the one in the settings; with neither, reading
            // the property throws.
            var siteId = SiteStatus != null ?
                SiteStatus.SiteId : _settings?.Site?.ExternalSourceId;
            if (siteId is null)
            {
                throw new InvalidOperationException("Missing site external source id");
            }
            return siteId;
        }
    }
    public string? GroupGuid { get; }
    public SiteStatusResult? SiteStatus { get; set; }
    public Site? Site
    {
        get => _settings?.Site;
        set
        {
            if (_settings != null)
            {
                _settings.Site = value;
            }
        }
    }
}
