/*
 * Group task that requires the group's external source id in the settings and throws without it;
 * the group's guid and name are optional and stay null when absent.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Tasks;

public class GroupCloudTask : CloudTask, IGroupCloudTask
{
    public GroupCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration) {
        var groupId = taskDto.Settings?.Group?.ExternalSourceId;
        if(groupId is null) {
            throw new InvalidOperationException("Missing group external source id");
        }
        GroupId = groupId;
        GroupGuid = taskDto.Settings?.Group?.Guid;
        GroupName = taskDto.Settings?.Group?.Name;
    }
    public string GroupId { get; }
    public string? GroupGuid { get; }
    public string? GroupName { get; }
}
