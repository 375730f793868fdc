/*
 * User task that requires the user's email and external source id, and takes destination id and
 * email from the task options, falling back to the user's own values when the options leave them
 * out. UserName is read from the service provider configuration.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Tasks;

public class UserCloudTask : CloudTask, IUserCloudTask
{
    public UserCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration) {
        var userEmail = taskDto.Settings?.User?.Email;
        if(userEmail is null) {
            throw new InvalidOperationException("Missing email");
        }
        UserEmail = userEmail;
        UserGuid = taskDto.Settings?.User.Guid;
        UserName = CloudSpConfiguration?.UserName;

        var userExternalSourceId = taskDto.Settings?.User.ExternalSourceId;
        if( userExternalSourceId is null) {
            throw new InvalidOperationException("Missing user external source id");
        }
        UserExternalSourceId = userExternalSourceId;

        // Example: options with no destination id give DestinationExternalSourceId equal to
        // UserExternalSourceId, so source and destination ids match.
        var destinationExternalSourceId = taskDto.TaskOptions?.DestinationExternalSourceId;
        if( destinationExternalSourceId is null) {
            if (UserExternalSourceId is null)
            {
                throw new InvalidOperationException("Missing destination external source id");
            }
            destinationExternalSourceId = UserExternalSourceId;
        }
        DestinationExternalSourceId = destinationExternalSourceId;

        var destinationExternalEmail = taskDto.TaskOptions?.DestinationExternalEmail;
        if (destinationExternalEmail is null)
        {
            if (UserEmail is null)
            {
                throw new InvalidOperationException("Missing destination external email");
            }
            destinationExternalEmail = UserEmail;
        }
        DestinationExternalEmail =  destinationExternalEmail;
    }
    public string UserEmail { get; }
    public string? UserGuid { get; }
    public string? UserName { get; }
    public string? UserExternalSourceId { get; }
    public string? DestinationExternalSourceId { get; }
    public string? DestinationExternalEmail { get; }

    /// <summary>
    /// False when the options gave no destination email, since it then equals UserEmail, and also
    /// when they repeat it; the comparison is ordinal, so a differently cased copy counts as
    /// different.
    /// </summary>
    public bool IsDestinationExternalEmailSpecified => DestinationExternalEmail != UserEmail; 
}
