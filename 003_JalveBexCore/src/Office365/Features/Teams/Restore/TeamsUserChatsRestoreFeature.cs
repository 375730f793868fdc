/*
 * Restores a user's backed-up Teams chats and places the restored messages back into each chat.
 * For each chat GUID picked for the restore, it loads the protected object and its stored chat
 * metadata. If the chat is gone from Graph, it creates the chat again and records the new id; if
 * the chat still exists, it adds the restoring user back when they are missing. The chat's
 * messages are then built into an HTML file and uploaded to the user's OneDrive root. A view link
 * to that file is shown as a web tab in the chat.
 */
namespace JalveBex.Core.Office365.Features.Teams.Restore;

using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using File = System.IO.File;

/// <summary>
/// Relies on the base class for GraphProvider, CloudService and FeatureHelper, which every method
/// here uses.
/// </summary>
public class TeamsUserChatsRestoreFeature : TeamsRestoreFeature
{
    /// <summary>
    /// Maximum size of data in bytes to upload per slice
    /// </summary>
    private const int MaxSliceSize = 327_680; // Should be in multiples of 320 KiB (i.e. 327,680 bytes) per Microsoft Graph documentation

    public TeamsUserChatsRestoreFeature(IMSGraphProvider graphProvider, IPublicCloudRestService cloudService, FeatureHelper featureHelper) : base(graphProvider, cloudService, featureHelper)
    {
    }

    /// <summary>
    /// Returns null only when Graph answers 404, and RestoreMessageAsync reads that null as
    /// "recreate the chat". Any other ServiceException is passed on to the caller.
    /// </summary>
    private async Task<Chat?> GetChatAsync(string userId, string chatId, CancellationToken token)
    {
        try
        {
            return await GraphProvider.GraphClient.Users[userId].Chats[chatId].Request().GetAsync(token);
        }
        catch (ServiceException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Chat not found
            return null;
        }
    }

    public async Task RestoreMessageAsync(IUserCloudTask cloudTask, IStageProvider stageProvider, CancellationToken token)
    {
        try
        {
            // Either the GUIDs picked by the user, or, when a "userChats" container was picked,
            // the non-deleted chats under it.
            var chatGuids = await ChatGuids(cloudTask);
            foreach (var chatGuid in chatGuids)
            {
                // A missing object is logged and skipped, so one bad GUID does not stop the other
                // chats from being restored.
                var userChatProtectedObject = await CloudService.GetProtectedObjectWithPathAsync(chatGuid, null, token);

                if (userChatProtectedObject == null)
                {
                    FeatureHelper.Logger.Error("Agent could not have found item '{@Guid}' in database. Please contact your administrator", chatGuid);
                    continue;
                }

                // The id of a chat recreated by an earlier restore is preferred over the id it had
                // at backup time.
                var chat = await GetChatAsync(cloudTask.UserExternalSourceId, userChatProtectedObject.NewExternalSourceId ?? userChatProtectedObject.ExternalSourceId, cloudTask.CancellationSource.Token);

                TeamsChatMetadata? metadata;
                try
                {
                    // Metadata can be a dictionary holding one entry, or a bare TeamsChatMetadata
                    // in the older format. SingleOrDefault returns a null Value for an empty
                    // dictionary, which the null check below turns into ArgumentNullException. A
                    // dictionary with more than one entry makes SingleOrDefault throw
                    // InvalidOperationException.
                    var metadataAsString = userChatProtectedObject.LastVersion.Metadata?.Value ?? throw new InvalidOperationException("Missing metadata");
                    var metadataCollection = JsonConvert.DeserializeObject<Dictionary<string, TeamsChatMetadata>>(metadataAsString)
                                     ?? throw new InvalidOperationException("Can't deserialize metadata");
                    metadata = metadataCollection.SingleOrDefault().Value;
                }
                catch (JsonSerializationException ex)
                {
                    // Old format is pure TeamChatMetadata instead of Dictionary<string, TeamsChatMetadata>
                    FeatureHelper.Logger.Debug("Invalid format for TeamChatMetadata", ex);

                    // Reached only when the dictionary form fails with JsonSerializationException.
                    var metadataAsString = userChatProtectedObject.LastVersion.Metadata?.Value ?? throw new InvalidOperationException("Missing metadata");
                    metadata = JsonConvert.DeserializeObject<TeamsChatMetadata>(metadataAsString);
                }

                ArgumentNullException.ThrowIfNull(metadata, nameof(metadata));

                if (chat == null)
                {
                    // The new chat gets the members recorded in the metadata, with their roles, so
                    // it has the same type and membership as the backed-up chat.
                    var membersCollectionPage = new ChatMembersCollectionPage();
                    foreach (var member in metadata.Members ?? [])
                    {
                        membersCollectionPage.Add(member.ToConversationMember());
                    }

                    chat = await GraphProvider.GraphClient.Chats.Request().AddAsync(new()
                    {
                        ChatType = metadata.Type,
                        Members = membersCollectionPage,
                    }, CancellationToken.None);

                    // The new id is saved in the cloud store, so later restores find the recreated
                    // chat. It is also set on the local object, because the tab code below reads
                    // the chat id from it.
                    await CloudService.UpdateProtectedObjectAsync(userChatProtectedObject.Guid, new()
                    {
                        NewExternalSourceId = chat.Id,
                    }, cloudTask.CancellationSource.Token);
                    userChatProtectedObject.NewExternalSourceId = chat.Id;
                }
                else
                {
                    // Members are compared by Id with the metadata entry whose IdUser matches the
                    // restoring user.
                    var currentMembers = await GraphProvider.GraphClient.Chats[userChatProtectedObject.NewExternalSourceId ?? userChatProtectedObject.ExternalSourceId].Members.Request().GetAsync(cloudTask.CancellationSource.Token);
                    var member = metadata.Members?.SingleOrDefault(x => x.IdUser == cloudTask.UserExternalSourceId);
                    if (currentMembers.All(x => x.Id != member?.Id))
                    {
                        // The user is added back with VisibleHistoryStartDateTime set to MinValue,
                        // so the whole chat history is visible to them. If this add is reached and
                        // the metadata has no entry for the user, or the entry has no roles, it
                        // throws InvalidOperationException.
                        await GraphProvider.GraphClient.Chats[userChatProtectedObject.NewExternalSourceId ?? userChatProtectedObject.ExternalSourceId].Members.Request().AddAsync(new AadUserConversationMember
                        {
                            VisibleHistoryStartDateTime = DateTimeOffset.MinValue,
                            Roles = member?.Roles ?? throw new InvalidOperationException("Missing roles"),
                            AdditionalData = new Dictionary<string, object>
                            {
                                { "user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{member.IdUser}')" },
                            },
                        }, cloudTask.CancellationSource.Token);
                    }
                }

                // A TeamsUserChat object is one chat and gets a single file and tab.
                if (userChatProtectedObject.Type == ProtectedObjectType.TeamsUserChat)
                {
                    // The timestamp gives each restore its own file name, so repeated restores
                    // leave earlier tabs pointing at their own files.
                    var fileName = $"RESTORE_{DateTimeOffset.UtcNow:dd_MM_yyyy_HH_mm_ss_fff}.html";

                    await CreateMessagesAndChannelTabsAsync(cloudTask, stageProvider, userChatProtectedObject, cloudTask.UserEmail, fileName, cloudTask.CancellationSource.Token);
                }
                else if (userChatProtectedObject.Type == ProtectedObjectType.TeamUserChat && !userChatProtectedObject.Deleted)
                {
                    // userChats container can only be restored if it isn't deleted.
                    var containersToBackup = (await this.FeatureHelper.GetSynchronizedContainersAsync(userChatProtectedObject, ProtectedObjectType.TeamsUserChat, false, token: token).ToListAsync())
                        .Where(x => x.Type == ProtectedObjectType.TeamsUserChat && x.Name != "userChats")
                        .ToList();
                    // Containers of type TeamsUserChat, except the "userChats" one itself, each
                    // get their own upload and tab.
                    foreach (var container in containersToBackup)
                    {
                        // The name is built per container; the milliseconds keep the names of
                        // containers handled one after another apart.
                        var fileName = $"RESTORE_{DateTimeOffset.UtcNow:dd_MM_yyyy_HH_mm_ss_fff}.html";

                        await CreateMessagesAndChannelTabsAsync(cloudTask, stageProvider, container, cloudTask.UserEmail, fileName, cloudTask.CancellationSource.Token);
                    }
                }
            }
        }
        catch (ServiceException sex)
        {
            // Only Graph ServiceExceptions are logged here before being thrown again; other
            // exceptions pass through without this log entry.
            FeatureHelper.Logger.FatalWithSource(sex, "has thrown an exception", nameof(TeamsUserChatsRestoreFeature), nameof(RestoreMessageAsync));
            throw;
        }
    }

    private async Task<List<string>> ChatGuids(ICloudTask cloudTask)
    {
        // Only the first entry of IncludeInRestore decides whether the selection is the
        // "userChats" container. The name is compared without regard to case.
        var includedObject = await CloudService.GetProtectedObjectWithPathAsync(cloudTask.Options.IncludeInRestore.FirstOrDefault() ?? throw new InvalidOperationException("Missing IncludeInRestore"), null, cloudTask.CancellationSource.Token);
        if (includedObject?.Name?.Equals("userChats", StringComparison.InvariantCultureIgnoreCase) != true)
        {
            return cloudTask.Options.IncludeInRestore;
        }

        // The first non-deleted child of "userChats" is taken as the container that holds the
        // chats.
        var chatsContainerGuid = (await CloudService
            .GetProtectedObjectsChildrenWithVersionAsync(includedObject.Guid, null, cloudTask.CancellationSource.Token)
            .FirstOrDefaultAsync(p => !p.Deleted))?.Guid ?? string.Empty;

        // Deleted chats are left out, so only chats still present in the backup are restored.
        return await CloudService
            .GetProtectedObjectsChildrenWithVersionAsync(chatsContainerGuid, null, cloudTask.CancellationSource.Token)
            .Where(p => !p.Deleted)
            .Select(p => p.Guid)
            .ToListAsync();
    }

    private async Task CreateMessagesAndChannelTabsAsync(ICloudTask cloudTask, IStageProvider stageProvider, ProtectedObjectDetails container, string userEmail, string fileName, CancellationToken token)
    {
        // The upload result is logged as completed or failed.
        var messagesResult = await this.CreateMessagesAsync(cloudTask, stageProvider, container, userEmail, fileName, token);
        var status = messagesResult.UploadSucceeded ? "completed" : "failed";
        if (status == "completed")
        {
            this.FeatureHelper.Logger.Debug("{FileType} Messages '{Guid}', action '{Action}', status '{Status}'", ProtectedObjectType.TeamsMessages, messagesResult.ItemResponse.Id, Office365ChangeType.Restore, status);
        }
        else
        {
            this.FeatureHelper.Logger.Error("{FileType} Messages '{Guid}', action '{Action}', status '{Status}'", ProtectedObjectType.TeamsMessages, messagesResult.ItemResponse.Id, Office365ChangeType.Restore, status);
        }

        // The tab goes to the chat as it is now (a recreated one under its new id).
        await this.CreateChannelTabAsync(fileName, messagesResult, container.NewExternalSourceId ?? container.ExternalSourceId, token);
    }

    /// <summary>
    /// Builds the chat's messages into one string, writes it to a temp file, and uploads it to the
    /// root of the user's OneDrive under fileName.
    /// </summary>
    private async Task<UploadResult<DriveItem>> CreateMessagesAsync(ICloudTask cloudTask, IStageProvider stageProvider, ProtectedObjectDetails container, string userEmail, string fileName, CancellationToken token)
    {
        var fileType = ProtectedObjectType.TeamsUserChatMessages;
        // The backup keeps a chat's messages in the chat's own container, so there is no messages container to find.
        ProtectedObjectDetails? teamMessagesContainer = null;
        // Tells the content builder whether the Teams protected API can be used for this user.
        var checkIfTeamsUserProtectedApiSupported = await TeamsFeatureHelper.CheckIfTeamsUserProtectedApiSupportedAsync(userEmail, GraphProvider, FeatureHelper, token);
        var content = await TeamsMessagesFeatureHelper.GetMessagesContentAsync(cloudTask, FeatureHelper, container, teamMessagesContainer, stageProvider, fileType, token, checkIfTeamsUserProtectedApiSupported);

        // The root DriveItem gives both the drive id, taken from its ParentReference, and the root
        // item id, which together address the upload folder.
        var drive = await GraphProvider.GraphClient.Users[userEmail].Drive.Root.Request().GetAsync();

        // The "replace" conflict behavior lets an upload overwrite a file of the same name instead
        // of failing.
        var uploadSessionRequestParams = new DriveItemUploadableProperties
        {
            ODataType = null,
            AdditionalData = new Dictionary<string, object>
            {
                { "@microsoft.graph.conflictBehavior", "replace" },
            },
        };

        var uploadSession = await GraphProvider.GraphClient
            .Drives[drive.ParentReference.DriveId]
            .Items[drive.Id]
            .ItemWithPath(fileName)
            .CreateUploadSession(uploadSessionRequestParams)
            .Request()
            .PostAsync(token);
        await using var fileStream = await OpenFileStreamAsync(content);
        var fileSize = fileStream.Length;

        // The file is sent in MaxSliceSize chunks. For example, a 1,000,000-byte file goes as
        // three slices of 327,680 bytes and a last slice of 16,960 bytes.
        var fileUploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, fileStream, MaxSliceSize);
        // Progress reports of zero bytes are skipped, so only real progress is logged against the
        // file's total size.
        IProgress<long> progress = new Progress<long>(progressValue =>
        {
            if (progressValue == 0)
            {
                return;
            }

            FeatureHelper.Logger.Information("{FileType} Uploaded {Prog} bytes of {Length} bytes", ProtectedObjectType.TeamsMessages, progressValue, fileSize);
        });

        const int maxRetries = 3;
        // Failed slices are retried up to three times before the returned result reports the
        // upload as failed.
        return await fileUploadTask.UploadAsync(progress, maxRetries);
    }

    /// <summary>
    /// Shows the uploaded file in the chat as a website tab named after the file.
    /// </summary>
    private async Task CreateChannelTabAsync(string tabDisplayName, UploadResult<DriveItem> uploadResult, string chatsGuid, CancellationToken? token = default)
    {
        var permission = await GetPermissionAsync(uploadResult.ItemResponse.ParentReference.DriveId, uploadResult.ItemResponse.Id, token);
        // The Teams web-tab app shows a URL; here both its content and website URLs are the
        // sharing link, so the tab opens the file in place.
        var tab = new TeamsTab
        {
            AdditionalData = new Dictionary<string, object>
            {
                { "teamsApp@odata.bind", "https://graph.microsoft.com/v1.0/appCatalogs/teamsApps/com.microsoft.teamspace.tab.web" },
            },
            DisplayName = tabDisplayName,
            Configuration = new TeamsTabConfiguration
            {
                ContentUrl = permission.Link.WebUrl,
                WebsiteUrl = permission.Link.WebUrl,
            },
        };
        await GraphProvider.GraphClient.Chats[chatsGuid].Tabs.Request()
            .AddAsync(tab, token ?? CancellationToken.None);
    }

    /// <summary>
    /// Creates a read-only ("view") sharing link that works for anyone in the organization, not
    /// just for the file's owner.
    /// </summary>
    private async Task<Permission> GetPermissionAsync(string driveId, string itemId, CancellationToken? token = default)
        => await GraphProvider.GraphClient.Drives[driveId].Items[itemId].CreateLink("view", "organization")
            .Request()
            .PostAsync(token ?? CancellationToken.None);

    private async Task<FileStream> OpenFileStreamAsync(string content)
    {
        // GetTempFileName creates an empty file, so appending writes the content from its start.
        // The file is deleted when the stream is disposed.
        string pathToFile = Path.GetTempFileName();

        // Close flushes the writer before the file is reopened for reading below.
        await using (StreamWriter writer = File.AppendText(pathToFile))
        {
            await writer.WriteAsync(content);
            writer.Close();
        }

        // The caller owns the returned stream; the await using in CreateMessagesAsync disposes it,
        // and so removes the temp file, even when the upload throws.
        return new FileStream(pathToFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    }
}
