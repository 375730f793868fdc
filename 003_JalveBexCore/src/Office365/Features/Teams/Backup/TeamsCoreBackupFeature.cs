/*
 * Backs up the team itself. It reads the team and its members from Graph and sends the team's
 * settings and owner list as JSON metadata to the server under the task's team guid. It then backs
 * up each member into a "teamsMembers" container under the team's root. The member list is fetched
 * once and used for both the owner list and the member containers. A failed send of the details is
 * recorded as an error for the team but does not stop the member backup.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request.Teams;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

/// <summary>
/// The team's own part of a team backup: its details (the team's metadata, which a restore makes
/// the team again from) and its members, one container each under "teamsMembers".
/// </summary>
public sealed class TeamsCoreBackupFeature(IMSGraphProvider graphProvider, IPublicCloudRestService restService,
    FeatureHelper featureHelper, IStageProvider stageProvider)
    : BackupFeatureBase(stageProvider, featureHelper, restService)
{
    public async Task BackupTeamGroupDetailsAsync(ITeamsCloudTask cloudTask, ProtectedObjectDetails teamsRootContainer)
    {
        var token = cloudTask.CancellationSource.Token;
        var team = await graphProvider.GraphClient.Teams[cloudTask.TeamId].Request().GetAsync(token);
        var members = await TeamsFeatureHelper.GetTeamMembersAsync(graphProvider, cloudTask.TeamId, token).ToListAsync(token);

        // Each settings group is copied field by field and is null when Graph returns none. Owners
        // are the user ids of members whose Roles contain exactly "owner"; a member with null
        // Roles is not an owner, since null == true is false.
        var metadata = new TeamMetadata
        {
            Id = team.Id,
            DisplayName = team.DisplayName,
            Description = team.Description,
            WebUrl = team.WebUrl,
            Specialization = team.Specialization,
            Visibility = team.Visibility,
            MemberSettings = team.MemberSettings == null ? null : new TeamsMemberSettings
            {
                AllowCreateUpdateChannels = team.MemberSettings.AllowCreateUpdateChannels,
                AllowCreatePrivateChannels = team.MemberSettings.AllowCreatePrivateChannels,
                AllowDeleteChannels = team.MemberSettings.AllowDeleteChannels,
                AllowAddRemoveApps = team.MemberSettings.AllowAddRemoveApps,
                AllowCreateUpdateRemoveTabs = team.MemberSettings.AllowCreateUpdateRemoveTabs,
                AllowCreateUpdateRemoveConnectors = team.MemberSettings.AllowCreateUpdateRemoveConnectors
            },
            GuestSettings = team.GuestSettings == null ? null : new TeamsGuestSettings
            {
                AllowCreateUpdateChannels = team.GuestSettings.AllowCreateUpdateChannels,
                AllowDeleteChannels = team.GuestSettings.AllowDeleteChannels
            },
            MessagingSettings = team.MessagingSettings == null ? null : new TeamsMessagingSettings
            {
                AllowUserEditMessages = team.MessagingSettings.AllowUserEditMessages,
                AllowUserDeleteMessages = team.MessagingSettings.AllowUserDeleteMessages,
                AllowOwnerDeleteMessages = team.MessagingSettings.AllowOwnerDeleteMessages,
                AllowTeamMentions = team.MessagingSettings.AllowTeamMentions,
                AllowChannelMentions = team.MessagingSettings.AllowChannelMentions
            },
            FunSettings = team.FunSettings == null ? null : new TeamsFunSettings
            {
                AllowGiphy = team.FunSettings.AllowGiphy,
                GiphyContentRating = team.FunSettings.GiphyContentRating,
                AllowStickersAndMemes = team.FunSettings.AllowStickersAndMemes,
                AllowCustomMemes = team.FunSettings.AllowCustomMemes
            },
            Owners = members.Where(m => m.Roles?.Contains("owner") == true).Select(m => m.UserId).ToList()
        };

        // A missing team guid throws after the Graph reads but before anything is sent, so neither
        // the details nor the member containers are written.
        var teamGuid = cloudTask.TeamGuid ?? throw new InvalidOperationException("Missing team guid");
        // The outcome comes back as a bool: true logs completion, false logs failure and records
        // an error.
        if (await _restService.TryAddTeamAsync(new TeamsRequest { Guid = teamGuid, Metadata = JsonConvert.SerializeObject(metadata) }, token))
        {
            Logger.Information("{Type} '{ExternalSourceId}', action '{Action}', status completed", ProtectedObjectType.Team, team.Id,
                Office365ChangeType.Add);
        }
        else
        {
            Logger.Error("{Type} '{ExternalSourceId}', action '{Action}', status failed", ProtectedObjectType.Team, team.Id, Office365ChangeType.Add);
            // The error is kept under the team id in the shared ErrorHandler, which holds only the
            // last error per object and later counts them by error code. Execution goes on to the
            // members.
            _featureHelper.ErrorHandler.SetError(team.Id, new InvalidOperationException($"Could not send the details of team '{team.Id}'"));
        }

        // The "teamsMembers" container is found or made under the root with external id
        // "<teamId>,teamsMembers", as the channel containers are.
        var membersContainer = await _featureHelper.RestoreContainerAsync(cloudTask, teamsRootContainer, "teamsMembers",
            ProtectedObjectType.TEAMS_MEMBERS, $"{cloudTask.TeamId},teamsMembers");
        // Members are backed up as containers with id and display name selectors and the base
        // class's member metadata.
        await BackupContainersAsync(cloudTask, membersContainer, members, ProtectedObjectType.FOLDER, m => m.Id, m => m.DisplayName,
            CreateMemberMetadata);
    }
}
