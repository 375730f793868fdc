/*
 * Restores backed-up Teams channels into an existing team through Microsoft Graph and the cloud
 * backup service. RestoreTeamsChannelsAsync works in two passes: first it creates a live channel
 * for every backed-up channel container with no matching live channel, and writes each new channel
 * id back onto its container as NewExternalSourceId. Second, for the newly created containers plus
 * the qualifying existing ones, it restores files into the channel's SharePoint files folder, then
 * tabs, then messages. Channel creation retries on selected Graph errors and renames the channel
 * when its name is taken, using PrepareRestoringChannelName. Failures for one channel are logged
 * and recorded so the others continue, while exceptions that TaskStateHandler marks as
 * interrupting are rethrown at every level.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.Providers;
using Chat = Microsoft.Graph.Chat;
using Channel = Microsoft.Graph.Channel;

namespace JalveBex.Core.Office365.Features.Teams.Restore
{
    /// <summary>
    /// Channel-level restore built on TeamsRestoreFeature, which supplies GraphProvider,
    /// CloudService and FeatureHelper; tab and message restore are handed to features built per
    /// call from the injected factories.
    /// </summary>
    public class TeamsChannelRestoreFeature : TeamsRestoreFeature
    {
        /// <summary>
        /// Builds the message restore feature per channel container inside
        /// RestoreTeamsChannelMessagesAsync.
        /// </summary>
        private readonly TeamsFeature.RestoreFactory<TeamsChannelMessageRestoreFeature> _teamsMessageRestoreFeature;
        private readonly TeamsFeature.RestoreFactory<TeamsChannelTabsRestoreFeature> _teamsTabsRestoreFeatureFactory;
        /// <summary>
        /// Builds one DocumentLibraryFeatureHelper per RestoreTeamsChannelsAsync call, which is
        /// then shared by the files restore of every channel.
        /// </summary>
        private readonly DocumentLibraryFeatureHelper.Factory _documentLibraryFeatureHelperFactory;
        private readonly SharePointProvider.Factory _sharePointProviderFactory;
        private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
        /// <summary>
        /// Creates a SharePoint context for the site URL taken from a channel's files folder; each
        /// files restore opens and disposes its own context.
        /// </summary>
        private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;
        /// <summary>
        /// Used only to wait for a channel's files folder in GetDriveItemByChannel.
        /// </summary>
        private readonly RetryHelper _retryHelper;

        public TeamsChannelRestoreFeature(
            TeamsFeature.RestoreFactory<TeamsChannelMessageRestoreFeature> teamsMessageRestoreFeature,
            TeamsFeature.RestoreFactory<TeamsChannelTabsRestoreFeature> teamsTabsRestoreFeatureFactory,
            DocumentLibraryFeatureHelper.Factory documentLibraryFeatureHelperFactory,
            SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
            SharePointProvider.Factory sharePointProviderFactory,
            IMSGraphProvider graphProvider,
            OneDriveUploadSessionHandler uploadSessionHandler,
            IPublicCloudRestService restService,
            FeatureHelper featureHelper,
            Configuration configuration)
            : base(graphProvider, restService, featureHelper)

        {
            _teamsMessageRestoreFeature = teamsMessageRestoreFeature;
            _teamsTabsRestoreFeatureFactory = teamsTabsRestoreFeatureFactory;

            _documentLibraryFeatureHelperFactory = documentLibraryFeatureHelperFactory;
            _sharePointProviderFactory = sharePointProviderFactory;
            _createSharePointContextFactory = createSharePointContextFactory;
            _uploadSessionHandler = uploadSessionHandler;
            // The retry helper is built here rather than injected, from the feature helper's
            // logger and the configuration.
            _retryHelper = new RetryHelper(featureHelper.Logger, configuration);
        }

        /// <summary>
        /// Entry point for channel restore. restoreSingleChannel and restoreWholeTeams only widen
        /// which already-existing live channels are included in the content pass. The method never
        /// rethrows non-interrupting errors, so a caller cannot tell a failed restore from a
        /// successful one except through logs and ErrorHandler.
        /// </summary>
        public async Task RestoreTeamsChannelsAsync(ITeamsCloudTask cloudTask, IStageProvider stageProvider, ITaskProgressSender taskProgressSender, bool restoreSingleChannel = false, bool restoreWholeTeams = false)
        {
            try
            {
                // A blank FeatureContainerGuid throws here; the throw lands in the outer catch at
                // the end of the method.
                ArgumentException.ThrowIfNullOrWhiteSpace(cloudTask.FeatureContainerGuid, $"{nameof(cloudTask)}.{nameof(cloudTask.FeatureContainerGuid)}");
                // A null IncludeInRestore becomes an empty list, so FirstOrDefault below returns
                // null and the null check throws.
                var restoreContainers = cloudTask.Options.IncludeInRestore ?? [];

                var pointInTime = cloudTask.Options.PointInTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var deleted = cloudTask.Options.Deleted;

                // Only the first selected guid drives the restore; any further entries in
                // IncludeInRestore are ignored.
                var restoreContainerGuid = restoreContainers.FirstOrDefault();
                ArgumentNullException.ThrowIfNull(restoreContainerGuid, nameof(restoreContainerGuid));
                // Selecting anything other than the feature container means a single channel, read
                // as it stood at pointInTime. Selecting the feature container itself means the
                // whole team: its children are searched for the one Channel-type container, and
                // SingleOrDefaultAsync throws if there are two.
                var teamChannelContainer = restoreContainerGuid != cloudTask.FeatureContainerGuid
                    ? await CloudService.GetProtectedObjectAsync(
                        restoreContainerGuid,
                        pointInTime,
                        cloudTask.CancellationSource.Token)
                    : await CloudService.GetProtectedObjectsChildrenAsync(
                            restoreContainerGuid,
                            null,
                            FilterObjects.Containers,
                            cloudTask.CancellationSource.Token)
                        .SingleOrDefaultAsync(x => x.Type == ProtectedObjectType.Channel);

                List<ProtectedObjectDetails> teamChannelContainers = null;
                // In the whole-team case the Channel container found above is only a parent, and
                // the channel containers are its children.
                if (restoreContainerGuid == cloudTask.FeatureContainerGuid && teamChannelContainer != null)
                {
                    teamChannelContainers = (await CloudService.GetProtectedObjectsChildrenAsync(
                            teamChannelContainer.Guid,
                            false,
                            FilterObjects.Containers,
                            cloudTask.CancellationSource.Token)
                        .ToListAsync(cloudTask.CancellationSource.Token)).ToList();
                }
                else if (teamChannelContainer != null)
                {
                    // In the single-channel case the selected container is the only channel to
                    // handle.
                    teamChannelContainers = new List<ProtectedObjectDetails> { teamChannelContainer };
                }

                // The team's current live channels, used both to decide what to create and what
                // already exists.
                var cloudChannels = await TeamsFeatureHelper.GetTeamsChannelsAsync(GraphProvider, cloudTask.TeamId, FeatureHelper, cloudTask.CancellationSource.Token).ToListAsync(cloudTask.CancellationSource.Token);

                var cloudChannelIds = cloudChannels.Select(channel => channel.Id).ToList();

                // Null here means no container was found in either branch above.
                ArgumentNullException.ThrowIfNull(teamChannelContainers, nameof(teamChannelContainers));
                // A container needs a new channel when its current id (NewExternalSourceId if an
                // earlier restore set it, else the original ExternalSourceId) matches no live
                // channel. For example, a container with NewExternalSourceId "X" is not recreated
                // while a live channel "X" exists.
                var channelsToRestore =
                    teamChannelContainers
                        .Where(details => cloudChannels.All(channel => channel.Id != (details.NewExternalSourceId ?? details.ExternalSourceId))).ToList();

                // workingContainers collects the containers whose channel was created in this run;
                // channelsToSkip collects private channels that could not be created, so the
                // second pass leaves them out.
                var workingContainers = new LockingList<ProtectedObjectDetails>();
                var channelsToSkip = new LockingList<ProtectedObjectDetails>();

                await channelsToRestore
                    .ToAsyncEnumerable()
                    .SelectAwait(async protectedObject =>
                    {
                        try
                        {
                            // Metadata is first read as a flat TeamsChannelMetadata; if that
                            // yields no DisplayName, it is read as a dictionary wrapper and its
                            // first value is used.
                            var metadataString = protectedObject.LastVersion.Metadata?.Value ?? throw new InvalidOperationException("Missing metadata");
                            var metadata = JsonConvert.DeserializeObject<TeamsChannelMetadata>(metadataString);
                            if (metadata?.DisplayName == null)
                            {
                                var parsedMetadata = JsonConvert.DeserializeObject<Dictionary<string, TeamsChannelMetadata>>(protectedObject.LastVersion.Metadata.Value);
                                metadata = parsedMetadata?.Values.FirstOrDefault();
                            }
                            ArgumentNullException.ThrowIfNull(metadata, nameof(metadata));
                            Channel channel;
                            // Private channels must be created together with their backed-up
                            // members. GetMembersByPrivateChannel throws when no member list is
                            // stored, which ends up in the catch below.
                            if (metadata.MembershipType == (int)ChannelMembershipType.Private)
                            {
                                var channelMembers = await GetMembersByPrivateChannel(protectedObject.Guid, cloudTask.CancellationSource.Token);
                                channel = await CreatePrivateChannelAsync(cloudTask, metadata, channelMembers, protectedObject.Guid);

                                // CreatePrivateChannelAsync has already logged and recorded the
                                // error when it returns null. Marking the container skipped keeps
                                // it out of the content pass, and the null result is filtered out
                                // after the loop.
                                if (channel == null)
                                {
                                    channelsToSkip.Add(protectedObject);
                                    return null;
                                }
                            }
                            else
                            {
                                channel = await CreateChannelAsync(cloudTask.TeamId, metadata, cloudTask.CancellationSource.Token);
                            }

                            // A standard channel that could not be created is reported as failed
                            // but not added to channelsToSkip, so the second-pass filter may still
                            // pick it up if its Deleted flag matches.
                            if (channel == null)
                            {
                                FeatureHelper.Logger.Error("Channel '{Guid}', action '{Action}', status 'failed'", protectedObject.Guid,
                                    Office365ChangeType.Restore);
                                return new TeamsRestoreResult<Channel>(protectedObject.Guid, null, false);
                            }

                            // Storing the new channel id as NewExternalSourceId makes later
                            // lookups, and any later restore, resolve this container to the live
                            // channel.
                            var addUpdateContainerRequest = new ProtectedObjectsPatchRequest
                            {
                                NewExternalSourceId = channel.Id,
                            };

                            // The updated container is the one carried forward, because it holds
                            // the new id; a null response fails this channel through the catch.
                            var updatedContainer =
                                await UpdateContainerAsync(cloudTask, protectedObject.Guid, addUpdateContainerRequest) ??
                                throw new InvalidOperationException("Can't update container");

                            FeatureHelper.Logger.Debug("Channel '{Guid}', action '{Action}', status 'completed'", protectedObject.Guid,
                                Office365ChangeType.Restore);
                            workingContainers.Add(updatedContainer);

                            return new TeamsRestoreResult<Channel>(protectedObject.Guid, channel, true);
                        }
                        catch (Exception exception)
                        {
                            // Interrupting exceptions abort the whole restore; any other error is
                            // logged and recorded against this container only, and the loop moves
                            // on to the next channel.
                            if (TaskStateHandler.ShouldInterruptTask(exception))
                            {
                                throw;
                            }

                            FeatureHelper.Logger.Error(exception, "Could not restore the channel '{ExternalSourceId}'",
                                protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId);
                            FeatureHelper.ErrorHandler.SetError(protectedObject.Guid, exception);

                            return new TeamsRestoreResult<Channel>(protectedObject.Guid, null, false);
                        }
                    }).Where(x => x != null).ToListAsync(cloudTask.CancellationSource.Token);

                var documentLibraryFeatureHelper = _documentLibraryFeatureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, FeatureHelper.ErrorHandler, taskProgressSender, FeatureHelper.ActorMaterializer);

                // Takes containers not created in this run and not skipped. A container is kept if
                // it matches a live channel and the caller asked for a single channel or the whole
                // team, or if its Deleted flag equals the task's Deleted option, since && binds
                // tighter than ||. For example, with both flags false and Deleted false, a live,
                // non-deleted channel is still included through the second condition.
                var channelsRestoreResult = teamChannelContainers.Where(details => !workingContainers.Select(x => x.Guid).Contains(details.Guid) && !channelsToSkip.Select(x => x.Guid).Contains(details.Guid))
                  .Where(details => cloudChannelIds.Contains(details.NewExternalSourceId ?? details.ExternalSourceId) && (restoreSingleChannel || restoreWholeTeams) || details.Deleted == deleted).ToList();

                // Newly created channels come first, then existing ones. Each gets files, then
                // tabs, then messages; files and messages need the channel's files folder, while
                // tabs are restored even without it.
                await workingContainers.Concat(channelsRestoreResult).ToAsyncEnumerable().SelectAwait(async protectedObject =>
                {
                    try
                    {
                        // Graph calls use the current live id, not the backed-up one.
                        var externalSourceId = protectedObject.NewExternalSourceId ?? protectedObject.ExternalSourceId;
                        var destDriveItem = await GetDriveItemByChannel(cloudTask, externalSourceId);

                        if (destDriveItem != null)
                        {
                            await RestoreTeamsChannelFilesAsync(cloudTask, protectedObject, stageProvider, documentLibraryFeatureHelper, _uploadSessionHandler, destDriveItem);
                        }
                        await RestoreTeamsChannelTabsAsync(cloudTask, protectedObject, cloudTask.CancellationSource.Token);

                        if (destDriveItem != null)
                        {
                            await RestoreTeamsChannelMessagesAsync(
                                cloudTask,
                                protectedObject,
                                stageProvider,
                                destDriveItem.ParentReference.DriveId,
                                destDriveItem.Id,
                                pointInTime,
                                cloudTask.CancellationSource.Token);
                        }

                        return protectedObject;
                    }
                    catch (Exception exception)
                    {
                        // A failure in one channel's content is logged and that channel returns
                        // null, so the remaining channels are still processed.
                        if (TaskStateHandler.ShouldInterruptTask(exception))
                        {
                            throw;
                        }

                        FeatureHelper.Logger.FatalWithSource(exception, "has thrown an exception", nameof(TeamsChannelRestoreFeature), nameof(RestoreTeamsChannelsAsync));
                        return null;
                    }
                }).ToListAsync(cloudTask.CancellationSource.Token);
            }
            catch (Exception exception)
            {
                // Outside interrupting exceptions, any error that escapes setup or either pass is
                // only logged here, and the method returns normally.
                if (TaskStateHandler.ShouldInterruptTask(exception))
                {
                    throw;
                }

                FeatureHelper.Logger.FatalWithSource(exception, "has thrown an exception", nameof(TeamsChannelRestoreFeature), nameof(RestoreTeamsChannelsAsync));
            }
        }

        /// <summary>
        /// Waits for the channel's files folder through RetryHelper.WaitForObjectAsync. If that
        /// gives null, it asks TeamsFeatureHelper.GetTeamsChannelFilesFolder instead. The result
        /// can still be null, and the caller then skips files and messages.
        /// </summary>
        private async Task<DriveItem> GetDriveItemByChannel(ITeamsCloudTask cloudTask, string channelGuid)
        {
            var destDriveItem = await _retryHelper.WaitForObjectAsync(
                "Drive item by channel",
                async () => await GraphProvider.GraphClient.Teams[cloudTask.TeamId]
                    .Channels[channelGuid]
                    .FilesFolder
                    .Request()
                    .GetAsync(cloudTask.CancellationSource.Token),
                cloudTask.CancellationSource.Token);

            destDriveItem ??= await TeamsFeatureHelper.GetTeamsChannelFilesFolder(GraphProvider, cloudTask.TeamId, channelGuid, FeatureHelper,
                    cloudTask.CancellationSource.Token);

            return destDriveItem;
        }

        /// <summary>
        /// Restores a channel's files by running a DocumentLibraryRestoreFeature against the team
        /// site. Its include list is the children of the backed-up files folder version chosen for
        /// the task's point in time, and its path is the channel's folder.
        /// </summary>
        private async Task RestoreTeamsChannelFilesAsync(ITeamsCloudTask cloudTask, ProtectedObjectDetails container, IStageProvider stageProvider, DocumentLibraryFeatureHelper documentLibraryFeatureHelper, OneDriveUploadSessionHandler uploadSessionHandler, DriveItem destDriveItem)
        {
            ISharePointProvider? sharePointProvider = null;
            var webUrl = string.Join('/', destDriveItem.WebUrl?.Split('/').Take(5) ?? []);
            // await using disposes the context when the method exits, after the provider has been
            // disposed in the finally block.
            await using var sharePointContext = await _createSharePointContextFactory(webUrl, FeatureHelper.Logger, GraphProvider.GraphClient, cloudTask.GraphConfig, cloudTask.CancellationSource.Token);
            try
            {
                sharePointProvider = _sharePointProviderFactory(sharePointContext, FeatureHelper.Logger, GraphProvider, FeatureHelper.ErrorHandler);

                // A missing site throws SiteNotFoundException, which the caller's per-channel
                // catch logs.
                var site = await sharePointProvider.GetSiteByUrlAsync(webUrl, cloudTask.CancellationSource.Token) ?? throw new SiteNotFoundException();

                var sharePointCloudTask = TeamsFeatureHelper.CreateSharePointCloudTask(cloudTask, FeatureHelper, site);

                var metadataString = container.LastVersion.Metadata?.Value ?? throw new InvalidOperationException("Missing metadata");
                // Unlike the first pass, metadata is read here with WrapperKeyConverter for the
                // "TEAMS_CHANNEL_DIRECTORY" key, and falls back to the same dictionary parse.
                var metadata = JsonConvert.DeserializeObject<TeamsChannelMetadata>(metadataString, new WrapperKeyConverter<TeamsChannelMetadata>("TEAMS_CHANNEL_DIRECTORY"));
                if (metadata?.DisplayName == null)
                {
                    var parsedMetadata = JsonConvert.DeserializeObject<Dictionary<string, TeamsChannelMetadata>>(container.LastVersion.Metadata.Value);
                    metadata = parsedMetadata?.Values.FirstOrDefault();
                }

                // The files folder id from the metadata is required. Every protected object with
                // that external id is fetched so the right one can be chosen by date.
                var filesFolderProtectedObjects = await CloudService.GetProtectedObjectsByExternalIdAsync(metadata?.FilesFolder?.Id ?? throw new InvalidOperationException("Missing FilesFolderId"), cloudTask.CancellationSource.Token);

                // With a point in time, only objects whose last version was created strictly
                // before it qualify, and the newest of those wins. Creation dates 100, 200 and 300
                // with point in time 250 pick 200; with no point in time, 300 is picked.
                var lastPointInTimeFilesFolder = filesFolderProtectedObjects.Where(x =>
                    {
                        if (cloudTask.Options.PointInTime != null)
                        {
                            return x.LastVersion.CreationDate < cloudTask.Options.PointInTime && cloudTask.Options.PointInTime != null;
                        }
                        return true;
                    }).MaxBy(x => x.LastVersion.CreationDate);

                if (lastPointInTimeFilesFolder != null)
                {
                    // Deleted children are dropped unless the task restores deleted items.
                    var protectedObjects = await CloudService.GetProtectedObjectsChildrenAsync(lastPointInTimeFilesFolder.Guid,
                        null, null, cloudTask.CancellationSource.Token).Where(x => !x.Deleted || cloudTask.Options.Deleted).ToListAsync();
                    sharePointCloudTask.Options.IncludeInRestore = protectedObjects.Select(x => x.Guid).ToList();
                }
                else
                {
                    sharePointCloudTask.Options.IncludeInRestore = [];
                }
                // Points the document library restore at the channel's own folder, whose name is
                // taken from the destination drive item.
                sharePointCloudTask.Options.Path = SharePointFeatureHelper.ChannelNameFromDriveItem(destDriveItem);
                var documentLibraryRestoreFeature = new DocumentLibraryRestoreFeature(GraphProvider.GraphClient, sharePointProvider, CloudService, stageProvider, uploadSessionHandler,
                    FeatureHelper, documentLibraryFeatureHelper, true);

                await documentLibraryRestoreFeature.RestoreDocumentLibrariesAsync(sharePointCloudTask, destDriveItem.ParentReference.DriveId);
            }
            finally
            {
                // The provider is null only if its factory threw; otherwise it is disposed whether
                // or not the restore succeeded.
                if (sharePointProvider != null)
                {
                    await sharePointProvider.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Tab restore is fully delegated to a feature built per channel container from the tabs
        /// factory.
        /// </summary>
        private async Task RestoreTeamsChannelTabsAsync(ITeamsCloudTask cloudTask, ProtectedObjectDetails teamsChannelContainer, CancellationToken token)
        {
            var teamsChannelTabsBackupFeature = _teamsTabsRestoreFeatureFactory(cloudTask.Guid, GraphProvider, CloudService, FeatureHelper);
            await teamsChannelTabsBackupFeature.RestoreChannelTabsAsync(cloudTask, teamsChannelContainer, token);
        }

        private async Task RestoreTeamsChannelMessagesAsync(
            ITeamsCloudTask cloudTask,
            ProtectedObjectDetails teamsChannelContainer,
            IStageProvider stageProvider,
            string parentReferenceDriveId,
            string driveItemId,
            long pointInTime,
            CancellationToken token)
        {
            // The channel's conversation is the Conversation child whose parent is this container.
            // SingleOrDefaultAsync throws if more than one matches.
            var conversationContainer = await FeatureHelper.GetChildrenContainersAsync(teamsChannelContainer.Guid, ProtectedObjectType.Conversation, cancellationToken: cloudTask.CancellationSource.Token)
                .SingleOrDefaultAsync(details => details?.ParentGuid == teamsChannelContainer.Guid, token);
            if (conversationContainer == null)
            {
                // A channel with no stored conversation has no messages to restore, so it is only
                // logged as a warning.
                FeatureHelper.Logger.Warning("{FileType} '{ExternalSourceId}', action '{Action}', status '{Status}'", ProtectedObjectType.Conversation, teamsChannelContainer.Guid, Office365ChangeType.Restore, "conversation_empty");
                return;
            }

            var teamChannelMessageBackupFeature = _teamsMessageRestoreFeature(cloudTask.Guid, GraphProvider, CloudService, FeatureHelper);
            // Both the backed-up channel id and the current live id are passed, together with the
            // files folder's drive and item ids.
            await teamChannelMessageBackupFeature.RestoreMessageAsync(cloudTask, stageProvider, conversationContainer, teamsChannelContainer.ExternalSourceId,
                teamsChannelContainer.NewExternalSourceId ?? teamsChannelContainer.ExternalSourceId, parentReferenceDriveId,
                driveItemId, cloudTask.CancellationSource.Token);
        }

        /// <summary>
        /// Reads a private channel's backed-up members. It takes the last child container named
        /// "teamsChannelMembers" and deserializes the metadata of each of its children. A missing
        /// members container, missing metadata or unreadable metadata throws, which fails that
        /// channel's creation in the caller.
        /// </summary>
        private async Task<List<TeamConversationMemberMetadata>> GetMembersByPrivateChannel(string rootContainerGuid, CancellationToken token)
        {
            List<TeamConversationMemberMetadata> result = new();
            var membersObject = (await CloudService
                    .GetProtectedObjectsChildrenAsync(rootContainerGuid, null, FilterObjects.Containers, token, 100)
                    .ToListAsync(token)).LastOrDefault(x => x.Name == "teamsChannelMembers");
            ArgumentNullException.ThrowIfNull(membersObject, nameof(membersObject));

            foreach (var protectedObject in
                     await CloudService.GetProtectedObjectsChildrenAsync(membersObject.Guid, null, null, token, 100)
                         .ToListAsync(token))
            {
                var metadataString = protectedObject.LastVersion.Metadata?.Value ??
                                     throw new InvalidOperationException("Missing metadata");

                var metadata = JsonConvert.DeserializeObject<TeamConversationMemberMetadata>(metadataString) ??
                               throw new InvalidOperationException("Can't deserialize metadata");

                result.Add(metadata);
            }

            return result;
        }

        /// <summary>
        /// Creates a standard or shared channel. NotFound waits 60 seconds and retries. A name
        /// clash renames the channel and retries. InternalServerError for membership type 2 records
        /// an unsupported-type error, and any other error returns null. The loop allows at most six
        /// attempts and stops early on cancellation, returning null in both cases.
        /// </summary>
        private async Task<Channel> CreateChannelAsync(string teamId, TeamsChannelMetadata metadata, CancellationToken token)
        {
            var retryCount = 0;

            do
            {
                try
                {
                    // MembershipType is stored as an int in the metadata and cast straight to the
                    // Graph enum.
                    var channel = await GraphProvider.GraphClient.Teams[teamId].Channels.Request().AddAsync(new Microsoft.Graph.Channel
                    {
                        DisplayName = metadata.DisplayName,
                        Description = metadata.Description,
                        MembershipType = (ChannelMembershipType)metadata.MembershipType
                    }, token);

                    return channel;
                }
                catch (ServiceException exception) when (exception.IsMatch("NotFound"))
                {
                    FeatureHelper.Logger.Information("Creating teams... Retry: {Retry}, Sleeping for {Delay}s", retryCount, 60);
                    // Task.Delay throws if the token is cancelled during the wait; that exception
                    // is raised inside a catch handler, so it leaves this method.
                    await Task.Delay(60000, token);
                }
                catch (ServiceException exception) when (exception.IsMatch("InternalServerError") && metadata.MembershipType == 2)
                {
                    // The error is recorded against the team id rather than the channel's
                    // container guid.
                    var restoreSingleChannelException = new TeamsUnsupportedChannelTypeException();
                    FeatureHelper.Logger.ErrorWithSource(restoreSingleChannelException, $"has thrown an exception for channel '{metadata.DisplayName}' with type {(ChannelMembershipType)metadata.MembershipType}", nameof(TeamsChannelRestoreFeature), nameof(CreateChannelAsync));
                    FeatureHelper.ErrorHandler.SetError(teamId, restoreSingleChannelException);
                    return null;
                }
                catch (Exception exception) when (exception.Message.Contains("Channel name already existed"))
                {
                    // Metadata is changed in place, so the renamed DisplayName is used by the next
                    // attempt.
                    metadata.DisplayName = PrepareRestoringChannelName(metadata.DisplayName ?? string.Empty);
                    FeatureHelper.Logger.Warning("{FileType}: {Message}", ProtectedObjectType.Channel, $"Channel name already existed. Creating new channel '{metadata.DisplayName}' ...");
                    // try restore with another name
                }
                catch (Exception exception)
                {
                    FeatureHelper.Logger.Error(exception, "has thrown an exception {MetadataMembershipType} channel '{MetadataDisplayName}'", (ChannelMembershipType)metadata.MembershipType, metadata.DisplayName);
                    return null;
                }

                // Reached only after a NotFound wait or a rename; every other branch returns
                // first.
                retryCount++;
            } while (retryCount <= 5 && !token.IsCancellationRequested);

            return null;
        }

        /// <summary>
        /// Appends a "(Restored yyyy-M-d HH_mm_ss)" UTC suffix while keeping the name within 50
        /// characters. The suffix is 28 to 30 characters long. An over-long name that already has
        /// such a suffix gets that suffix replaced; otherwise the name is cut to leave room. For
        /// example, a 40-character name with a 28-character suffix totals 69, so the name is cut to
        /// 50 - 28 - 1 = 21 characters.
        /// </summary>
        private static string PrepareRestoringChannelName(string originalDisplayName)
        {
            var newDisplayNameEnding = $"(Restored {DateTime.UtcNow:yyyy-M-d HH_mm_ss})";

            var resultDisplayName = $"{originalDisplayName} {newDisplayNameEnding}";

            if (resultDisplayName.Length > 50)
            {
                // The pattern matches an earlier suffix with one- or two-digit month and day, the
                // same shape the format above produces, so repeated restores swap the suffix
                // instead of stacking another one.
                if (Regex.IsMatch(originalDisplayName, @"\(Restored \d\d\d\d-\d(\d)?-\d(\d)? \d\d_\d\d_\d\d\)"))
                {
                    resultDisplayName = Regex.Replace(originalDisplayName ?? "", @"\(Restored \d\d\d\d-\d(\d)?-\d(\d)? \d\d_\d\d_\d\d\)", newDisplayNameEnding);
                }
                else
                {
                    var nameLengthLimit = 50 - newDisplayNameEnding.Length - 1;
                    // The cut always fits: the total is over 50 only when the name is longer than
                    // nameLengthLimit.
                    resultDisplayName = $"{originalDisplayName.Substring(0, nameLengthLimit)} {newDisplayNameEnding}";
                }
            }

            return resultDisplayName;
        }

        /// <summary>
        /// Creates a private channel with its members in the same request. NotFound and
        /// ResourceLimitExceeded record an error against the container and return null. A name
        /// clash renames and retries up to five times, and any other error returns null.
        /// Cancellation ends the loop with null.
        /// </summary>
        private async Task<Channel> CreatePrivateChannelAsync(ITeamsCloudTask cloudTask, TeamsChannelMetadata metadata, List<TeamConversationMemberMetadata> channelMembers, string protectedObjectGuid)
        {
            List<AddMember> members = new List<AddMember>();

            foreach (var member in channelMembers)
            {
                // Null roles become an empty list. A member without a UserId throws before any
                // request is sent, and the caller's catch records it.
                members.Add(new AddMember { Roles = member.Roles ?? [], UserId = member.UserId ?? throw new InvalidOperationException("Missing userid") });
            }

            var retryCount = 0;

            do
            {
                // The body is serialized on every attempt so that a DisplayName changed after a
                // name clash is sent.
                var requestBody = JsonConvert.SerializeObject(new CreatePrivateChannelRequest
                {
                    Description = metadata.Description,
                    DisplayName = metadata.DisplayName,
                    MembershipType = "private",
                    Members = members
                });

                try
                {
                    var newChannel = await GraphProvider.GraphClient.Teams[cloudTask.TeamId].Channels.Request()
                        .AddAsync(requestBody, cloudTask.CancellationSource.Token);

                    return newChannel;
                }
                catch (ServiceException exception) when (exception.IsMatch("NotFound"))
                {
                    FeatureHelper.Logger.Error("Unable to create a private channel. One user has been removed from the team");
                    FeatureHelper.ErrorHandler.SetError(protectedObjectGuid, exception);
                    return null;
                }
                catch (ServiceException exception) when (exception.IsMatch("ResourceLimitExceeded"))
                {
                    FeatureHelper.Logger.Error("The limit for creating private channels in a given team has been exceeded. [MaxPrivateChannelLimitExceeded]");
                    FeatureHelper.ErrorHandler.SetError(protectedObjectGuid, exception);
                    return null;
                }
                catch (Exception exception) when (exception.Message.Contains("Channel name already existed"))
                {
                    metadata.DisplayName = PrepareRestoringChannelName(metadata.DisplayName);
                    FeatureHelper.Logger.Warning("{FileType}: {Message}", ProtectedObjectType.Channel, $"Private channel name already existed. Creating new channel name: '{metadata.DisplayName}' ...");
                    // The counter only counts renames, so the sixth clash ends the loop and the
                    // method returns null.
                    if (++retryCount > 5)
                        break;
                }
                catch (Exception exception)
                {
                    FeatureHelper.Logger.Error(exception, "Creating a private channel '" + metadata.DisplayName + "' resulted in an error.");
                    return null;
                }

            } while (!cloudTask.CancellationSource.Token.IsCancellationRequested);

            return null;
        }
    }
}
