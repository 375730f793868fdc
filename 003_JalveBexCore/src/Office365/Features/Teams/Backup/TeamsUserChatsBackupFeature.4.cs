/*
 * Builds the Akka.Streams stage that turns each Teams chat backup message into one or more backup
 * results. Each incoming message is broadcast to two paths. Messages that already carry an
 * exception become failed results directly. Messages with a channel id that pass ShouldProcess are
 * split by change type: deletes go to item removal, and everything else runs through attachment
 * lookup, container metadata upload, file staging and save confirmation. All three outputs are
 * merged into one result stream. Batching stages group up to 25 messages and handle one batch at a
 * time, so each stage keeps its own order, but the merged output is interleaved in arrival order.
 */
using System.Collections.Concurrent;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Account;
using JalveBex.Core.Configuration.ConfigurationProvider;
using JalveBex.Core.Data.Adapter.Providers;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Mappers;
using JalveBex.Core.Office365.Clients;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.DTO.ODataQuery;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Features.DeltaToken;
using JalveBex.Core.Office365.Features.EWS.Backup;
using JalveBex.Core.Office365.Features.Graph.Backup;
using JalveBex.Core.Office365.Interfaces;
using JalveBex.Core.Office365.Parsers.TeamsChat;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Parsers;
using JalveBex.Core.Providers;
using JalveBex.Core.Runners;
using JalveBex.Core.Serialization;
using JalveBex.Core.SQLite.Providers;
using JalveBex.Core.Tasks;
using JalveBex.Core.Utils;
using JalveBex.Selridor.Client;
using JalveBex.Selridor.Client.DTO;
using JalveBex.Selridor.DTO;
using Microsoft.Exchange.WebServices.Data;
using AttachmentInformation = JalveBex.Core.Office365.DTO.Exchange.AttachmentInformation;
using ChatMessage = Microsoft.Graph.ChatMessage;
using ContainerObject = JalveBex.Core.Office365.DTO.ContainerObject;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;
#pragma warning disable CS0612

namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    private Flow<DetailsBackupMessage, ResultBackupMessage, NotUsed> ProcessMessageFlow(IUserCloudTask cloudTask,
        FeatureHelper featureHelper,
        IEWSProviderLegacy ewsProviderLegacy,
        ConcurrentDictionary<string, ProtectedObjectDetails> synchronizedContainers,
        bool teamsApiSupported = true)
    {
        return Flow.FromGraph(GraphDsl.Create(builder =>
        {
            // Broadcast sends every element to both outputs and emits only when both have demand,
            // so a slow processing path also holds back the failure path. A message with no
            // exception and a null ChannelId passes neither filter below and yields no result.
            var broadCastDetailsToResult = builder.Add(new Broadcast<DetailsBackupMessage>(2));
            var broadCastDetailsToResult1 = builder.Add(new Broadcast<(Office365ChangeType, DetailsBackupMessage)>(2));
            // The merge has three inputs: failures, deletes and saves. Akka requires every input
            // to be wired, so this count must match the number of builder links that end in
            // mergeDetailsTuples.
            var mergeDetailsTuples = builder.Add(new Merge<ResultBackupMessage>(3));

            // Deletes are sent to RemoveItems in batches of up to 25, one batch in flight;
            // SelectMany flattens each returned collection back into single results.
            Flow<DetailsBackupMessage, ResultBackupMessage, NotUsed> removeItemsFlow = Flow.Create<DetailsBackupMessage>()
                .Grouped(25)
                .SelectAsync(1, async messageList => await RemoveItems(messageList.ToList(), featureHelper, cloudTask.CancellationSource.Token))
                .SelectMany(a => a);

            var getAttachmentsFlow = Flow.Create<DetailsBackupMessage>()
                .SelectAsync(1, async detailsMessage =>
                {
                    featureHelper.Logger.Verbose("Get attachments information {UniqueId}", detailsMessage.EmailMessage.Id?.UniqueId);
                    
                    if (!detailsMessage.EmailMessage.HasAttachments)
                    {
                        return detailsMessage;
                    }

                    List<AttachmentInformation> attachmentsInformation;

                    // With the Teams API the attachment list already came with the message.
                    // Without it, the list is fetched from EWS by the item's UniqueId, and a
                    // missing id throws, which fails this async stage.
                    if(!teamsApiSupported)
                    {
                        var uniqueId = detailsMessage.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id");

                        attachmentsInformation = await ewsProviderLegacy.GetAttachmentsInformationAsync(uniqueId, _saveFilesToFileSystemParallelRunner.OnThrottling);
                    }
                    else
                    {
                        attachmentsInformation = detailsMessage.AttachmentsInformation;
                    }

                    // The rebuilt message copies the incoming fields except the two positions
                    // passed as null, and carries the attachment list chosen above.
                    return new DetailsBackupMessage(detailsMessage.EmailMessage, 
                        detailsMessage.Action,
                        attachmentsInformation, 
                        detailsMessage.Guid, 
                        null,
                        detailsMessage.MessageCalendarMethod, 
                        null,
                        detailsMessage.TeamsEmail, 
                        detailsMessage.ParentGuid, 
                        detailsMessage.TeamsChatMessage);
                });


            var createMetadataForContainersFlow = Flow.Create<DetailsBackupMessage>()
                .Grouped(25)
                .SelectAsync(1, async current =>
                {
                    List<DetailsBackupMessage> itemsToReturn = [];
                    // Only messages with a channel id other than CHAT_ID_WITH_SELF are kept,
                    // grouped by channel. Only what SendMetadataFiles returns continues
                    // downstream, so filtered messages and groups without a container go no
                    // further. For example, a batch of 10 channel-A messages and 15 self-chat
                    // messages sends only the 10 from channel A.
                    var messagesByContainer = current
                        .Where(x => x.TeamsEmail?.ChannelId != null && x.TeamsEmail?.ChannelId != CHAT_ID_WITH_SELF)
                        .GroupBy(m => m.TeamsEmail?.ChannelId)
                        .ToDictionary(x => x.Key, v => v.ToList());

                    foreach (var key in messagesByContainer.Keys)
                    {
                        // SingleOrDefault throws if two synchronized containers share the same
                        // ExternalSourceId.
                        var container = synchronizedContainers.Values.SingleOrDefault(x => x.ExternalSourceId == key);

                        if (container is null) continue;
                        
                        var sentMessages = await SendMetadataFiles(messagesByContainer[key], container, featureHelper, cloudTask.CancellationSource.Token);
                        itemsToReturn.AddRange(sentMessages);
                    }

                    return itemsToReturn;
                })
                .SelectMany(a => a);
            
            var saveFilesToFileSystem = Flow.Create<DetailsBackupMessage>()
                .Grouped(25)
                .SelectAsync(1, current =>
                {
                    // Each message becomes a factory that starts its save, so the parallel runner
                    // decides when each save starts and can react to throttling through
                    // OnThrottling. The batch's staged results are then flattened.
                    return _saveFilesToFileSystemParallelRunner.RunParallelAsync(current.ToList(), message => () =>
                        SaveFilesToFileSystemAsync(message, cloudTask, _saveFilesToFileSystemParallelRunner.OnThrottling, featureHelper,
                            ewsProviderLegacy, _stageProvider, cloudTask.CancellationSource.Token, teamsApiSupported));
                })
                .SelectMany(a => a);
            
            // Save confirmations are sent in batches of up to 25 staged messages and turn them
            // into final results.
            var sendConfirmationSavedFiles = Flow.Create<StageBackupMessage>()
                .Grouped(25)
                .SelectAsync(1, async current =>
                {
                    return await SendConfirmationSavedFilesAsync(current.ToList(), cloudTask.CancellationSource.Token, featureHelper);
                })
                .SelectMany(a => a);

            builder.From(broadCastDetailsToResult).Via(Flow.Create<DetailsBackupMessage>().Where(w => w.Exception != null).Select(failedMessage =>
            {
                // A message that failed earlier becomes an unsuccessful result with size 0 that
                // keeps its exception and lists its attachment names.
                return new ResultBackupMessage(failedMessage.EmailMessage, 
                    failedMessage.Action, 
                    false,
                    0L,
                    failedMessage.AttachmentsInformation, 
                    null,
                    failedMessage.Exception, 
                    failedMessage.TeamsEmail,
                    null,
                    failedMessage.TeamsChatMessage,
                    failedMessage.AttachmentsInformation.Select(at => at.Name).ToList());
            }
            )).To(mergeDetailsTuples);
            
            // The change type is paired with the message so the second broadcast can split deletes
            // from other changes without reading the message again.
            builder.From(broadCastDetailsToResult).Via(Flow.Create<DetailsBackupMessage>()
                .Where(w => ShouldProcess(w.Exception) && w.TeamsEmail?.ChannelId != null)
                .Select(s => (s.Action, s))).To(broadCastDetailsToResult1);
            
            builder.From(broadCastDetailsToResult1)
                .Via(Flow.Create<(Office365ChangeType, DetailsBackupMessage)>()
                    .Where(w => w.Item1 == Office365ChangeType.Delete).Select(s => s.Item2))
                .Via(removeItemsFlow).To(mergeDetailsTuples);

            builder.From(broadCastDetailsToResult1)
                .Via(Flow.Create<(Office365ChangeType, DetailsBackupMessage)>()
                    .Where(w => w.Item1 != Office365ChangeType.Delete).Select(s => s.Item2))
                .Via(getAttachmentsFlow)
                .Via(createMetadataForContainersFlow)
                .Via(saveFilesToFileSystem)
                .Via(sendConfirmationSavedFiles)
                .To(mergeDetailsTuples);
            
            // The outside world sees a single flow whose inlet is the first broadcast and whose
            // outlet is the merge.
            return new FlowShape<DetailsBackupMessage, ResultBackupMessage>(broadCastDetailsToResult.In,
                mergeDetailsTuples.Out);
        }));
    }
}
