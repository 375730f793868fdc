using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features.Teams.Restore;

/// <summary>
/// Restores a channel's conversation as the chat restore does a chat's: the backed-up messages of
/// the channel (read under its original id) become one HTML page in the channel's files folder,
/// which a tab of the channel as it is now (a recreated one under its new id) shows.
/// </summary>
public class TeamsChannelMessageRestoreFeature : TeamsRestoreFeature
{
    public TeamsChannelMessageRestoreFeature(IMSGraphProvider graphProvider, IPublicCloudRestService cloudService, FeatureHelper featureHelper)
        : base(graphProvider, cloudService, featureHelper)
    {
    }

    public async Task RestoreMessageAsync(ITeamsCloudTask cloudTask, IStageProvider stageProvider, ProtectedObjectDetails conversationContainer,
        string channelId, string newChannelId, string driveId, string driveItemId, CancellationToken token)
    {
        var channelContainer = await CloudService.GetProtectedObjectWithPathAsync(
            conversationContainer.ParentGuid ?? throw new InvalidOperationException("Missing channel container"), null, token);
        channelContainer.ExternalSourceId = channelId;
        conversationContainer.Path ??= $"{channelContainer.Path?.TrimEnd('/')}/{channelContainer.Name}";

        var content = await TeamsMessagesFeatureHelper.GetMessagesContentAsync(cloudTask, FeatureHelper, channelContainer, conversationContainer,
            stageProvider, ProtectedObjectType.TeamsChannelMessage, token);

        // Each restore gets a file of its own, so the tabs of earlier restores keep their pages.
        var fileName = $"RESTORE_{DateTimeOffset.UtcNow:dd_MM_yyyy_HH_mm_ss}.html";
        await using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
        var file = await GraphProvider.GraphClient.Drives[driveId].Items[driveItemId].ItemWithPath(fileName).Content.Request()
            .PutAsync<DriveItem>(stream, token);
        FeatureHelper.Logger.Debug("{FileType} Messages '{Guid}', action '{Action}', status '{Status}'", ProtectedObjectType.TeamsMessages,
            file.Id, Office365ChangeType.Restore, "completed");

        await GraphProvider.GraphClient.Teams[cloudTask.TeamId].Channels[newChannelId].Tabs.Request().AddAsync(new TeamsTab
        {
            AdditionalData = new Dictionary<string, object>
            {
                { "teamsApp@odata.bind", "https://graph.microsoft.com/v1.0/appCatalogs/teamsApps/com.microsoft.teamspace.tab.web" },
            },
            DisplayName = fileName,
            Configuration = new TeamsTabConfiguration { ContentUrl = file.WebUrl, WebsiteUrl = file.WebUrl },
        }, token);
    }
}
