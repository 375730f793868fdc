/*
 * Restores the tabs of one Teams channel from backed-up containers. It finds the
 * "teamsChannelTabs" child container under the channel container and lists the saved tab
 * containers beneath it. It then reads the channel's live tabs from Microsoft Graph. Saved tabs
 * whose id is not among the live tabs are recreated through Graph, and the new tab id is patched
 * back onto their container. When the task's overwrite option is on, saved tabs that still exist
 * are renamed to their saved display name. Each tab is handled on its own, so one failure is
 * logged and the rest go on.
 */
using System.Diagnostics;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Features.Teams.Restore;

public class
    TeamsChannelTabsRestoreFeature : TeamsRestoreFeature
{
    public TeamsChannelTabsRestoreFeature(IMSGraphProvider graphProvider, IPublicCloudRestService restService,
        FeatureHelper featureHelper) : base(graphProvider, restService, featureHelper)
    {
    }

    /// <summary>
    /// Requires a TeamId, and a "teamsChannelTabs" child under the channel container, otherwise it
    /// throws; the container lookups use the task's own cancellation source, while the Graph calls
    /// use the token argument.
    /// </summary>
    public async Task RestoreChannelTabsAsync(ITeamsCloudTask cloudTask,
        ProtectedObjectDetails teamChannelContainer,
        CancellationToken token = default)
    {
        if (cloudTask.TeamId == null) throw new ArgumentNullException("TeamId");

        var overwrite = cloudTask.Options.Overwrite;
        var channelTabContainer = await FeatureHelper.GetChildrenContainersAsync(teamChannelContainer.Guid,
                ProtectedObjectType.TeamsChannelTabs,
                null, null, null, cloudTask.CancellationSource.Token)
            .FirstOrDefaultAsync(details => details.Name == "teamsChannelTabs");

        if (channelTabContainer == null) throw new ArgumentNullException("channelTabContainer");

        var channelTabsContainers = await FeatureHelper.GetChildrenContainersAsync(channelTabContainer.Guid,
                ProtectedObjectType.TeamsChannelTab,
                null, null, null, cloudTask.CancellationSource.Token)
            .ToListAsync();

        List<TeamsTab> channelTabs;
        try
        {
            // The channel is addressed by its new id when one was recorded. Live tabs whose app is
            // named "OneNote" are dropped, so a saved OneNote tab counts as missing.
            channelTabs = (await TeamsFeatureHelper.GetTeamsChannelTabsAsync(GraphProvider, cloudTask.TeamId,
                    teamChannelContainer.NewExternalSourceId ?? teamChannelContainer.ExternalSourceId,
                    FeatureHelper, token))
                .Where(tab => tab.TeamsApp.DisplayName != "OneNote")
                .ToList();
        }
        catch
        {
            // If the live tabs cannot be read, the list stays empty. Every saved tab then counts
            // as missing and is recreated, and the overwrite pass gets nothing.
            channelTabs = new List<TeamsTab>();
            FeatureHelper.Logger.Warning(
                "{FileType} '{ExternalSourceId}', action '{Action}', status failed",
                ProtectedObjectType.TeamsChannelTab, teamChannelContainer.NewExternalSourceId ?? teamChannelContainer.ExternalSourceId,
                Office365ChangeType.Restore);
        }

        var channelTabsIds = channelTabs.Select(teamsTab => teamsTab.Id).ToList();

        // Saved tabs are matched to live tabs by id, using the new id when set. For example, with
        // live tabs A and B and saved containers A and C, only C is recreated and A goes to the
        // overwrite pass.
        var channelTabContainersToRestore = channelTabsContainers.Where(protectedObject =>
            !channelTabsIds.Contains(protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId)).ToList();

        // SelectAwait awaits one tab at a time. A failed tab yields null and does not stop the
        // others, and the collected list is not used.
        await channelTabContainersToRestore.ToAsyncEnumerable()
            .SelectAwait(async protectedObject =>
            {
                var externalSourceId = protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId;

                try
                {
                    // The tab's settings come from the JSON metadata of the container's last
                    // version; a missing or unreadable value goes to the catch and is logged as
                    // failed.
                    var metaData = protectedObject.LastVersion.Metadata?.Value;
                    if (metaData == null)
                        throw new InvalidOperationException("Missing metadata");

                    var metadata = JsonConvert.DeserializeObject<TeamsTabMetadata>(metaData!);
                    if (metadata is null)
                        throw new InvalidOperationException("Can't deserialize metadata");

                    // Wiki tabs are not recreated, but they are still returned as handled and
                    // nothing is logged for them.
                    if (metadata.DisplayName != "Wiki")
                    {
                        var newTeamsTab = await CreateTeamTabsAsync(cloudTask, teamChannelContainer, metadata, token);

                        // The patch stores the created tab's id as the container's new id and sets
                        // its metadata to an empty string, so later matching uses the new id.
                        var updateContainer = new ProtectedObjectsPatchRequest
                        {
                            NewExternalSourceId = newTeamsTab.Id, Metadata = string.Empty
                        };

                        await UpdateContainerAsync(cloudTask, protectedObject.Guid, updateContainer);

                        FeatureHelper.Logger.Debug(
                            "{FileType} '{ExternalSourceId}', action '{Action}', status completed",
                            ProtectedObjectType.TeamsChannelTab, externalSourceId, Office365ChangeType.Restore);
                    }

                    return protectedObject;
                }
                catch (Exception)
                {
                    FeatureHelper.Logger.Error("{FileType} '{ExternalSourceId}', action '{Action}', status failed",
                        ProtectedObjectType.TeamsChannelTab, externalSourceId, Office365ChangeType.Restore);
                    return null;
                }
            })
            .ToListAsync();

        if (overwrite)
        {
            // Contains compares against the same objects taken from channelTabsContainers, so this
            // picks exactly the saved tabs that matched a live tab.
            await channelTabsContainers.Where(protectedObject => !channelTabContainersToRestore.Contains(protectedObject))
                .ToAsyncEnumerable().SelectAwait(async protectedObject =>
                {
                    var externalSourceId = protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId;

                    try
                    {
                        var teamsTabMetaData = protectedObject.LastVersion.Metadata?.Value;
                        if (teamsTabMetaData == null)
                            throw new InvalidOperationException("Missing metadata");

                        var metadata = JsonConvert.DeserializeObject<TeamsTabMetadata>(teamsTabMetaData);

                        if (metadata is null)
                            throw new InvalidOperationException("Can't deserialize metadata");

                        // A rename happens only when no live tab carries the saved name. A saved
                        // "Plan" beside live tabs "Plan 2" and "Notes" is renamed to "Plan", but a
                        // live "Plan" anywhere in the channel stops it.
                        if (channelTabs.All(tab => tab.DisplayName != metadata.DisplayName))
                        {
                            await RenameTeamsTabAsync(cloudTask, teamChannelContainer, externalSourceId, metadata,
                                token: token);

                            FeatureHelper.Logger.Debug(
                                "{FileType} '{ExternalSourceId}', action '{Action}', status completed",
                                ProtectedObjectType.TeamsChannelTab,
                                protectedObject.ExternalSourceId, Office365ChangeType.Rename);
                        }
                    }
                    catch
                    {
                        FeatureHelper.Logger.Error("{FileType} '{ExternalSourceId}', action '{Action}', status failed",
                            ProtectedObjectType.TeamsChannelTab, externalSourceId,
                            Office365ChangeType.Rename);
                        return null;
                    }
                    return protectedObject;
                })
                .ToListAsync(cloudTask.CancellationSource.Token);
        }
    }

    /// <summary>
    /// Sends an update holding only the display name, so the tab's app and configuration are left
    /// as they are.
    /// </summary>
    private async Task RenameTeamsTabAsync(ITeamsCloudTask cloudTask, ProtectedObjectDetails teamsChannelContainer,
        string externalSourceId, TeamsTabMetadata metadata, CancellationToken? token = null)
    {
        // Like the create call, this addresses the channel by its new id when one was recorded.
        await GraphProvider.GraphClient.Teams[cloudTask.TeamId]
            .Channels[teamsChannelContainer.NewExternalSourceId ?? teamsChannelContainer.ExternalSourceId]
            .Tabs[externalSourceId]
            .Request()
            .UpdateAsync(new TeamsTab() { DisplayName = metadata.DisplayName }, token ?? CancellationToken.None);
    }


    private async Task<TeamsTab> CreateTeamTabsAsync(ITeamsCloudTask cloudTask,
        ProtectedObjectDetails channelContainer,
        TeamsTabMetadata metadata, CancellationToken? token = null)
    {
        var newTeamsTab = await GraphProvider.GraphClient.Teams[cloudTask.TeamId]
            .Channels[channelContainer.NewExternalSourceId ?? channelContainer.ExternalSourceId]
            .Tabs
            .Request()
            .AddAsync(new TeamsTab
            {
                DisplayName = metadata.DisplayName,
                AdditionalData = new Dictionary<string, object>()
                {
                    { "teamsApp@odata.bind",  $"https://graph.microsoft.com/v1.0/appCatalogs/teamsApps/{metadata.TeamsApp?.Id}" },
                },
                Configuration = new TeamsTabConfiguration()
                {
                    ContentUrl = metadata.Configuration?.ContentUrl,
                    EntityId = metadata.Configuration?.EntityId,
                    RemoveUrl = metadata.Configuration?.RemoveUrl,
                    WebsiteUrl = metadata.Configuration?.WebsiteUrl
                }
            }, token ?? CancellationToken.None);
        // The caller writes this tab's Id back to the container as its new external source id.
        return newTeamsTab;
    }
}
