/*
 * Details for SharePoint tasks that read group and site identifiers from the site in the typed
 * settings. Site reads and writes go through the settings object. The external site id prefers a
 * site status result once one is set.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;

namespace JalveBex.Core.Office365.TaskDetails;

class SharePointTaskDetails : Office365TaskDetails<SharePointTaskSettingsDTO>, ISharePointTaskDetails
{
    public SharePointTaskDetails(TaskDetailsDTO taskDetails, Configuration configuration) : base(taskDetails, configuration)
    {
    }

	public string? GroupExternalSourceId => Settings?.Site.GroupExternalSourceId;
	public string? SiteExternalSourceId => SiteStatus != null ? SiteStatus.SiteId : Settings?.Site.ExternalSourceId.Replace("https://", "");
	public string? SiteGuid => Settings?.Site.Guid;
	public SiteStatusResult? SiteStatus { get; set; }
	public SiteDTO? Site
	{
		get 
		{
			return Settings?.Site;
		}
		// Writes into the shared settings object and is silently dropped when Settings is null.
		set 
		{ 
			if (Settings != null)
				Settings.Site = value;
		}
	}
}
