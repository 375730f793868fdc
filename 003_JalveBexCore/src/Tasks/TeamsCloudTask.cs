/*
 * Teams task that requires both the team's external source id and a site guid, throwing when
 * either is missing; guid and name stay null when absent.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Tasks;
public class TeamsCloudTask : CloudTask, ITeamsCloudTask, ISourceSynchronizationCloudTask
{
    public TeamsCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration) {
        var teamId = taskDto.Settings?.Teams?.ExternalSourceId;
        if(teamId is null) {
            throw new InvalidOperationException("Missing team id");
        }
        TeamId = teamId;
        TeamGuid = taskDto.Settings?.Teams?.Guid;
        var siteGuid = taskDto.Settings?.Site?.Guid;
        if(siteGuid is null) {
            throw new InvalidOperationException("Missing site guid");
        }
        SiteGuid = siteGuid;
        TeamName = taskDto.Settings?.Teams?.Name;
    }
    /// <summary>
    /// Copies another Teams task, sharing its base state through the protected constructor; neither
    /// constructor sets SourceDeltaState, so it starts null.
    /// </summary>
    public TeamsCloudTask(ITeamsCloudTask teamsCloudTask) : base(teamsCloudTask)
    {
        TeamId = teamsCloudTask.TeamId;
        TeamGuid = teamsCloudTask.TeamGuid;
        SiteGuid = teamsCloudTask.SiteGuid;
        TeamName = teamsCloudTask.TeamName;
    }
    public string TeamId { get; set; }
    public string? TeamGuid { get; }
    public string SiteGuid { get; }
    public string? TeamName { get; }
    public string SourceDeltaState { get; set; }
}
