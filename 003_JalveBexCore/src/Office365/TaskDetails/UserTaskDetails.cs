/*
 * Details for user tasks that read the user's email, guid, name and external source id from the
 * settings. Destination id and email come from task options when present.
 */
using JalveBex.Core.DTO.Users;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.TaskDetails;

class UserTaskDetails: Office365TaskDetails<UserTaskSettingsDTO>, IUserTaskDetails
{
    public UserTaskDetails(TaskDetailsDTO taskDetails, Configuration configuration) : base(taskDetails, configuration)
    {
    }
    
	public string UserEmail => Settings?.User.Email;

    public string UserGuid => Settings?.User.Guid;

    public string UserName => Settings?.User.Name;

	public string UserExternalSourceId => Settings.User.ExternalSourceId;

	/// <summary>
	/// A destination set in Options overrides the user's own id. Unlike other getters here, a null
	/// Settings throws.
	/// </summary>
	public string DestinationExternalSourceId => Options?.DestinationExternalSourceId ?? Settings.User.ExternalSourceId;

	public string? DestinationExternalEmail => Options?.DestinationExternalEmail ?? UserEmail;
}
