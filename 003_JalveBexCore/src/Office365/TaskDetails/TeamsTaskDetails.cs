/*
 * Details for Teams tasks that expose the team's external source id and guid and the site guid
 * from the typed settings, or null when absent.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Teams;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.TaskDetails;

class TeamsTaskDetails : Office365TaskDetails<TeamsTaskSettingsDTO>, ITeamsTaskDetails
{
    public TeamsTaskDetails(TaskDetailsDTO taskDetails, Configuration configuration): base(taskDetails, configuration)
    {
    }

    public string TeamId => Settings?.Team?.ExternalSourceId;
    public string TeamGuid => Settings?.Team?.Guid;
	public string SiteGuid => Settings?.Site?.Guid;
}
