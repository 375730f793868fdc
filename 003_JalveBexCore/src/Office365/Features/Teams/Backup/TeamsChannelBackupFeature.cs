/*
 * Backs up a team's channels. It lists the channels from Graph and gets or makes the
 * "teamsChannel" container under the team's root, with one container per channel. For each channel
 * it then backs up the tabs, the members when the channel is private, and the messages. One
 * message backup feature serves every channel: it starts from the delta links read from the task's
 * optional properties, collects new ones as each channel finishes, and these are sent back in a
 * finally block.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

/// <summary>
/// The channels' part of a team backup: one container per channel under "teamsChannel" (its
/// metadata names its files folder, whose files the site part backs up), in it the channel's tabs
/// under "teamsChannelTabs", a private channel's members under "teamsChannelMembers", and its
/// messages with their replies. Each channel's messages go on from the delta link its last run
/// ended with; the links are kept with the task's optional properties.
/// </summary>
public sealed class TeamsChannelBackupFeature(IMSGraphProvider graphProvider, IPublicCloudRestService restService,
    FeatureHelper featureHelper, IStageProvider stageProvider)
    : BackupFeatureBase(stageProvider, featureHelper, restService)
{
    public async Task BackupTeamsChannelsAsync(ITeamsCloudTask cloudTask, TeamsSharePointBackupFeature teamSharePointBackup,
        ITaskProgressSender taskProgressSender, ProtectedObjectDetails teamsRootContainer, IEWSProvider ewsProvider, string mailbox,
        ProtectedObjectDetails teamsFileContainer)
    {
        var token = cloudTask.CancellationSource.Token;
        var channels = await TeamsFeatureHelper.GetTeamsChannelsAsync(graphProvider, cloudTask.TeamId, _featureHelper, token).ToListAsync(token);
        // RestoreContainerAsync reuses an existing "teamsChannel" container of this type under the
        // root, taking a live one before a deleted one. Only when none is found does it create
        // one, with external id "<teamId>,teamsChannel".
        var channelsContainer = await _featureHelper.RestoreContainerAsync(cloudTask, teamsRootContainer, "teamsChannel", ProtectedObjectType.Channel,
            $"{cloudTask.TeamId},teamsChannel");
        // The base helper backs up each channel as a container, given the id and display name
        // selectors and the Channel overload of CreateMetadata. The loop below gets back each
        // channel paired with its container.
        var channelContainers = await BackupContainersAsync(cloudTask, channelsContainer, channels, ProtectedObjectType.TeamsChannel,
            c => c.Id, c => c.DisplayName, CreateMetadata);

        // A channel's messages go on from the delta link that the task keeps under its key (the
        // next page to read); the links the channels end with are sent back as delta tokens.
        var messageBackup = new TeamsChannelMessageBackupFeature(graphProvider, _restService, _featureHelper, _stageProvider)
        {
            SourceSynchronizationTokens = cloudTask.OptionalProperties
                .Where(p => p.Key.StartsWith(LOCAL_SYNCHRONIZATION_STATE_KEY, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(p.Value))
                .ToDictionary(p => p.Key, p => new SynchronizationToken(p.Key, p.Value, false))
        };
        // The finally runs after success, an exception or a cancellation alike, so links collected
        // before a failing channel are still sent.
        try
        {
            foreach (var (channel, container) in channelContainers)
            {
                var privateChannel = channel.MembershipType == ChannelMembershipType.Private;
                // Tabs go in a per-channel "teamsChannelTabs" container whose external id joins
                // the team id, the channel id and that name.
                var tabsContainer = await _featureHelper.RestoreContainerAsync(cloudTask, container, "teamsChannelTabs",
                    ProtectedObjectType.TeamsChannelTabs, $"{cloudTask.TeamId},{channel.Id},teamsChannelTabs");
                var tabs = await TeamsFeatureHelper.GetTeamsChannelTabsAsync(graphProvider, cloudTask.TeamId, channel.Id, _featureHelper, token);
                await BackupContainersAsync(cloudTask, tabsContainer, tabs.ToList(), ProtectedObjectType.TeamsChannelTab, t => t.Id,
                    t => t.DisplayName, CreateMetadata);

                // Only private channels get a "teamsChannelMembers" container of their own.
                if (privateChannel)
                {
                    var membersContainer = await _featureHelper.RestoreContainerAsync(cloudTask, container, "teamsChannelMembers",
                        ProtectedObjectType.TEAMS_MEMBERS, $"{cloudTask.TeamId},{channel.Id},teamsChannelMembers");
                    var members = await TeamsFeatureHelper.GetChannelMembersAsync(graphProvider, cloudTask.TeamId, channel.Id, token).ToListAsync(token);
                    await BackupContainersAsync(cloudTask, membersContainer, members, ProtectedObjectType.TeamsChannelMember, m => m.Id,
                        m => m.DisplayName, CreateMemberMetadata);
                }

                if (cloudTask is ISourceSynchronizationCloudTask synchronizationTask)
                {
                    // The delta state is cleared before each channel, so a state left by the
                    // previous channel is not read after this one's message backup and filed under
                    // the wrong key.
                    synchronizationTask.SourceDeltaState = null;
                }

                await messageBackup.BackupMessagesAsync(cloudTask, ewsProvider, mailbox, container, privateChannel);
                // SourceDeltaState holds "key#link": the part before the first '#' becomes the
                // token key and the rest its value. For "k#abc", IndexOf gives 1, so the key is
                // "k" and the value "abc". A null state, one without '#' (IndexOf -1) or one
                // starting with '#' (IndexOf 0) stores nothing. Storing by key replaces any token
                // already held under that key.
                if (cloudTask is ISourceSynchronizationCloudTask { SourceDeltaState: { } state } && state.IndexOf('#') is > 0 and var at)
                {
                    messageBackup.SynchronizationTokens[state[..at]] = new SynchronizationToken(state[..at], state[(at + 1)..], true);
                }
            }
        }
        finally
        {
            // No request is made when nothing was collected. Otherwise all held tokens go in one
            // PATCH of the task's optional properties, each as key and ToString value.
            if (messageBackup.SynchronizationTokens.Count > 0 && !await _restService.SendOptionalPropertiesAsync(cloudTask.Guid,
                    messageBackup.SynchronizationTokens.ToDictionary(t => t.Key, t => t.Value.ToString()), HttpMethod.Patch, token))
            {
                // A failed send is only logged; the next run reads whatever links the server still
                // holds.
                Logger.Error("Agent has not sent {Count} synchronization states", messageBackup.SynchronizationTokens.Count);
            }
        }
    }

    /// <summary>
    /// Missing Graph values get defaults: IsFavoriteByDefault becomes false and MembershipType
    /// becomes Standard, stored as its int value. CreatedDateTime uses the round-trip "O" format.
    /// FilesFolder is null when Graph gives none; otherwise it keeps the folder's id, name, link
    /// and the drive id from its parent reference.
    /// </summary>
    private static TeamsChannelMetadata CreateMetadata(Channel channel) => new()
    {
        Id = channel.Id,
        DisplayName = channel.DisplayName,
        Description = channel.Description,
        IsFavoriteByDefault = channel.IsFavoriteByDefault ?? false,
        Email = channel.Email,
        WebUrl = channel.WebUrl,
        MembershipType = (int)(channel.MembershipType ?? ChannelMembershipType.Standard),
        CreatedDateTime = channel.CreatedDateTime?.ToString("O"),
        FilesFolder = channel.FilesFolder == null ? null : new TeamsChannelFilesFolder
        {
            Id = channel.FilesFolder.Id,
            Name = channel.FilesFolder.Name,
            WebUrl = channel.FilesFolder.WebUrl,
            DriveId = channel.FilesFolder.ParentReference?.DriveId
        }
    };

    /// <summary>
    /// The configuration and app parts are copied field by field, and each stays null when the tab
    /// has none.
    /// </summary>
    private static TeamsTabMetadata CreateMetadata(TeamsTab tab) => new()
    {
        Id = tab.Id,
        DisplayName = tab.DisplayName,
        WebUrl = tab.WebUrl,
        Configuration = tab.Configuration == null ? null : new TeamsTabConfigurationMetadata
        {
            EntityId = tab.Configuration.EntityId,
            ContentUrl = tab.Configuration.ContentUrl,
            WebsiteUrl = tab.Configuration.WebsiteUrl,
            RemoveUrl = tab.Configuration.RemoveUrl
        },
        TeamsApp = tab.TeamsApp == null ? null : new TeamsAppMetadata
        {
            Id = tab.TeamsApp.Id,
            DisplayName = tab.TeamsApp.DisplayName,
            ExternalId = tab.TeamsApp.ExternalId
        }
    };
}
