/*
 * Adds a stream stage to the Teams user chats backup that groups backup messages into batches and
 * loads the Graph chat for each distinct chat id in a batch. It then synchronizes the matching
 * protected containers and passes the messages on. When a chat returns NotFound, its messages are
 * sent on carrying a TeamsChatNotFoundForMessageException rather than being dropped. Synchronized
 * containers go into a dictionary shared with the caller, keyed by external source id.
 */
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Exchange.Models;
using JalveBex.Core.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Streams.MetadataFlow;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.FeatureFlags;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Routing;
using JalveBex.Core.Tasks;
using JalveBex.Core.TokenCredentials;
using JalveBex.Core.Utils;
using Microsoft.Graph;
using System.Collections.Concurrent;

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// SelectAsync with parallelism 1 handles one batch of 25 at a time, so batches stay in order
    /// and this flow writes to the shared dictionary from one batch at a time. SelectMany then
    /// turns each batch back into single messages.
    /// </summary>
    private Flow<DetailsBackupMessage, DetailsBackupMessage, NotUsed> SynchronizeContainersFlow(
        ICloudTask cloudTask, IReadOnlyCollection<ProtectedObjectDetails> containers,
        ConcurrentDictionary<string, ProtectedObjectDetails> synchronizedContainers)
    {
        return Flow.Create<DetailsBackupMessage>()
            .Grouped(25)
            .SelectAsync(1, async teamsMessages =>
            {
                var teamsMessagesList = teamsMessages.ToList();
                // ToLookup followed by Key yields each ChannelId once, and null ids and the
                // self-chat id are dropped. For example, five messages spread over two chats give
                // two Graph requests.
                var teamChatsIds = teamsMessagesList
                    .Where(message => message != null)
                    .ToLookup(k => k.TeamsEmail?.ChannelId)
                    .Select(x => x.Key)
                    .Where(u => u is not null and not CHAT_ID_WITH_SELF).ToList();

                // Chats are requested one after another, and a NotFound reply becomes null so one
                // missing chat does not fail the whole batch.
                var chats = await teamChatsIds.ToAsyncEnumerable().SelectAwait(async chat =>
                {
                    try
                    {
                        return await _graphProvider
                            .GraphClient.Chats[chat]
                            .Request()
                            .Expand("members")
                            .GetAsync(cloudTask.CancellationSource.Token);
                    }
                    catch (ServiceException e) when (e.IsMatch("NotFound"))
                    {
                        // Counts the messages rewritten for this chat, and that count is what gets
                        // logged.
                        var index = 0;
                        for (var i = 0; i < teamsMessagesList.Count; i++)
                        {
                            var message = teamsMessagesList[i];
                            if (message.TeamsEmail?.ChannelId == chat)
                            {
                                index++;
                                // The message is rebuilt with every field copied and the exception
                                // slot filled, so it still travels downstream, marked with the
                                // NotFound error.
                                teamsMessagesList[i] = new DetailsBackupMessage(
                                    message.EmailMessage,
                                    message.Action,
                                    message.AttachmentsInformation,
                                    message.Guid,
                                    message.MetadataResponse,
                                    message.MessageCalendarMethod,
                                    new TeamsChatNotFoundForMessageException(e.Message, e),
                                    message.TeamsEmail,
                                    message.ParentGuid,
                                    message.TeamsChatMessage
                                );
                            }
                        }

                        _featureHelper.Logger.Warning(
                            "{Message}, count: {Count}",
                            e.Message, index
                        );
                        return null;
                    }
                }).ToListAsync(cloudTask.CancellationSource.Token);

                // A container is picked when its ExternalSourceId is one of this batch's chat ids,
                // and the container named userChats is always picked.
                var toSynchronize = containers.Where(details =>
                    teamChatsIds.Contains(details.ExternalSourceId) ||
                    (details.Name == "userChats")
                ).ToList();

                // Null results from NotFound chats are removed here, so the null check below never
                // sees them.
                var preContainers = chats.Where(x => x != null).Select(x =>
                {
                    ArgumentNullException.ThrowIfNull(x);
                    return new BackupItem<Chat>(
                        x,
                        a => a.Id,
                        a =>
                        {
                            // The change marker is the last update time in Unix milliseconds, and
                            // a chat without one throws InvalidOperationException when this
                            // selector runs.
                            var value = a.LastUpdatedDateTime;
                            if (value == null)
                            {
                                throw new InvalidOperationException("Missing LastUpdatedDateTime");
                            }
                            return value.Value.ToUnixTimeMilliseconds();
                        }
                    );
                }).ToList().AsReadOnly();

                foreach (var kv in await SynchronizeContainersAsync(
                             toSynchronize, preContainers, cloudTask, "userChats",
                             ProtectedObjectType.UserChats, CreateMetadata))
                {
                    // TryAdd keeps the first container stored for an id, so a later batch does not
                    // replace an existing entry.
                    synchronizedContainers.TryAdd(kv.ExternalSourceId, kv);
                }

                // Returns the list with any rewritten messages in place of the original batch.
                return teamsMessagesList;
            }).SelectMany(a => a);
    }
}
