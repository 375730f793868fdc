/*
 * Group task details that expose the group's external source id and guid from the typed settings,
 * or null when either the settings or the group is absent.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Groups;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.TaskDetails;

class GroupTaskDetails: Office365TaskDetails<GroupTaskSettingsDTO>, IGroupTaskDetails
{
    public GroupTaskDetails(TaskDetailsDTO taskDetails, Configuration configuration) : base(taskDetails, configuration)
    {
    }
    
	public string? GroupId => Settings?.Group?.ExternalSourceId;

    public string? GroupGuid => Settings?.Group?.Guid;
}
