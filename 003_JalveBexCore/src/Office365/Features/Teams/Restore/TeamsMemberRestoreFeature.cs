/*
 * Restores team members from backup that are missing from the live team. It resolves the task's
 * container object and lists its child folder containers whose path equals the teams-members path.
 * It then reads the team's current members through Graph and recreates each backed-up member whose
 * id is not among them, using the base class's RestoreContainerAsync. A failure for one member is
 * logged by that helper and the remaining members are still restored.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;

namespace JalveBex.Core.Office365.Features.Teams.Restore
{
    public class TeamsMemberRestoreFeature : TeamsRestoreFeature
    {
        /// <summary>
        /// Compared for exact equality with each child container's Path, so member containers
        /// stored under any other path are ignored.
        /// </summary>
        private static readonly string TeamsMemberPath = $"{TeamsFeature.RootPath}/teamsMembers";

        public TeamsMemberRestoreFeature(IMSGraphProvider graphProvider, IPublicCloudRestService restService, FeatureHelper featureHelper) : base(graphProvider, restService, featureHelper)
        {
        }

        public async Task RestoreMembersAsync(ITeamsCloudTask cloudTask, CancellationToken token)
        {
            // A null, empty or whitespace container guid fails here, before any remote call.
            ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureContainerGuid);
            ProtectedObjectDetails teamsContainer = await CloudService.GetProtectedObjectWithPathAsync(cloudTask.FeatureContainerGuid, null, token);
            ArgumentNullException.ThrowIfNull(teamsContainer);
            ArgumentNullException.ThrowIfNull(teamsContainer.Path);

            // Path.Combine uses the platform separator, so backslashes are turned into slashes to
            // match stored paths; on Windows, "a/b" and "Team" give "a/b\Team", which becomes
            // "a/b/Team".
            string parentTeamsContainerPath = Path.Combine(teamsContainer.Path, teamsContainer.Name).Replace('\\', '/');

            // This listing is cancelled through the task's own CancellationSource, while the Graph
            // calls below use the token argument.
            List<ProtectedObjectDetails> containers = await FeatureHelper.GetChildrenContainersAsync(teamsContainer.Guid, ProtectedObjectType.FOLDER, false, parentTeamsContainerPath, cancellationToken: cloudTask.CancellationSource.Token)
                .Where(details => details?.Path == TeamsMemberPath)
                .ToListAsync();

            // With no member containers, the run logs a status of None and returns without calling
            // Graph.
            if (containers.Count == 0)
            {
                FeatureHelper.Logger.Information("'{FileType}' '{ExternalSourceId}', action '{Action}', status '{Status}' ",
                    ProtectedObjectType.TEAMS_MEMBERS, teamsContainer.ExternalSourceId, Office365ChangeType.Restore, Office365ChangeType.None);
                return;
            }

            List<AadUserConversationMember> cloudMembers = await TeamsFeatureHelper.GetTeamMembersAsync(GraphProvider, cloudTask.TeamId, token).ToListAsync(token);
            // Ids of members currently in the team, used below to skip members that still exist.
            List<string> cloudMembersIds = cloudMembers.Select(c => c.Id!).ToList();

            // A container is matched by NewExternalSourceId when set, otherwise by
            // ExternalSourceId. Unmatched containers are restored one at a time, because
            // SelectAwait awaits each restore before starting the next. ToListAsync only drives
            // the sequence, and its results are discarded.
            await containers
                .Where(details => !cloudMembersIds.Contains(details.NewExternalSourceId ?? details.ExternalSourceId!))
                .ToList()
                .ToAsyncEnumerable()
                .SelectAwait(async protectedObject =>
                    await RestoreContainerAsync<TeamConversationMemberMetadata>(cloudTask, protectedObject,
                        async (a, metadata, b) => await TeamsFeatureHelper.CreateMemberAsync(GraphProvider, metadata, cloudTask.TeamId, token),
                        ProtectedObjectType.FOLDER))
                .ToListAsync(token);
        }
    }
}
