/*
 * Builds the per-message processing stage of the Teams user chat backup as an Akka.NET Streams
 * graph that turns incoming detail messages into result messages. Each input is fanned out.
 * Messages already carrying an exception become failed results directly, while processable
 * messages with a channel id are split by change type. Deletes go to batched item removal. Other
 * changes pass in order through attachment lookup, metadata upload, saving files and confirmation.
 * All three paths feed one merge, so results may come out in a different order than inputs went
 * in.
 */
using System.Collections.Concurrent;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using Microsoft.Graph;

// ReSharper disable once CheckNamespace
namespace JalveBex.Core.Office365.Features.Teams.Backup;

public partial class TeamsUserChatsBackupFeature : BackupFeatureBase, IBackupTask
{
    /// <summary>
    /// synchronizedContainers is read again for each metadata batch, so containers added to it
    /// while the stream runs are seen by later batches.
    /// </summary>
    private Flow<DetailsBackupMessage, ResultBackupMessage, NotUsed> ProcessMessageFlow(IUserCloudTask cloudTask, FeatureHelper featureHelper, IEWSProvider ewsProvider, ConcurrentDictionary<string, Selridor.DTO.ProtectedObjectDetails> synchronizedContainers, bool teamsApiSupported = true)
    {
        return Flow.FromGraph(GraphDsl.Create(builder =>
        {
            //The initial input of messages
            var broadcastBeforeBackupUserExchangeMessagesFlow = builder.Add(new Broadcast<DetailsBackupMessage>(2));
            //Broadcast for messages filtering (attachments download and metadata)
            var broadcastBeforeSendingDetailsMessages = builder.Add(new Broadcast<(Office365ChangeType, DetailsBackupMessage)>(2));

            // Three inputs: the failed branch, the delete branch and the save branch. The count
            // must match the links into this merge below, or graph validation fails because of an
            // unconnected port.
            var broadcastMergeForFailedBeforeSave = builder.Add(new Merge<ResultBackupMessage>(3));

            // Deletes are removed in batches of up to 25, and Grouped emits a smaller final batch
            // when upstream completes. SelectAsync(1) runs one batch at a time in order, and
            // SelectMany flattens each batch's results back into single messages.
            var modifyFlow = Flow.Create<DetailsBackupMessage>()
                .Grouped(25)
                .SelectAsync(1, async messageList =>
                {
                    return await RemoveItems(messageList.ToList(), featureHelper, cloudTask.CancellationSource.Token);
                })
                .SelectMany(a => a);

            var getAttachmentsInfoFlow = Flow.Create<DetailsBackupMessage>()
                .SelectAsync(1, async detailsMessage =>
                {
                    featureHelper.Logger.Verbose("Get attachments information {UniqueId}", detailsMessage.EmailMessage.Id?.UniqueId);

                    // Messages without attachments pass through unchanged and skip the rebuild
                    // below.
                    if (!detailsMessage.EmailMessage.HasAttachments)
                    {
                        return detailsMessage;
                    }

                    List<AttachmentInformation>? informationList;

                    // Without Teams API support, attachment details are fetched from EWS by unique
                    // id. A missing id throws, which fails this stage. Throttling is reported to
                    // the same runner that saves files.
                    if (!teamsApiSupported)
                    {
                        informationList = await ewsProvider
                            .GetAttachmentsInformationAsync(detailsMessage.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id"), _saveFilesToFileSystemParallelRunner.OnThrottling);
                    }
                    else
                    {
                        informationList = detailsMessage.AttachmentsInformation;
                    }

                    // The rebuilt message carries the chosen attachment list and copies the other
                    // fields, except two constructor arguments that are set to null.
                    return new DetailsBackupMessage(detailsMessage.EmailMessage, detailsMessage.Action, informationList,
                        detailsMessage.Guid, null, detailsMessage.MessageCalendarMethod, null, detailsMessage.TeamsEmail, detailsMessage.ParentGuid, detailsMessage.TeamsChatMessage);
                });

            var saveMetadataFlow = Flow.Create<DetailsBackupMessage>()
                .Grouped(25)
                .SelectAsync(1, async current =>
                {
                    var itemsToReturn = new List<DetailsBackupMessage>();

                    // Self-chat messages and those without a channel are dropped here. Grouping
                    // lets each container get one SendMetadataFiles call. For example, a batch of
                    // 25 with 20 messages in channel A and 5 in channel B makes two calls.
                    var messagesByContainer = current
                        .Where(x => x.TeamsEmail?.ChannelId != null && x.TeamsEmail?.ChannelId != CHAT_ID_WITH_SELF)
                        .GroupBy(m => m.TeamsEmail?.ChannelId)
                        .ToDictionary(x => x.Key!, v => v.ToList());

                    foreach (var key in messagesByContainer.Keys)
                    {
                        // SingleOrDefault throws if two synchronized containers share an external
                        // id. A channel with no synchronized container contributes nothing to
                        // itemsToReturn, so its messages do not continue down this path.
                        var protectedObjectDetails = synchronizedContainers.Values.SingleOrDefault(x => x.ExternalSourceId == key);

                        if (protectedObjectDetails != null)
                        {
                            var res = await SendMetadataFiles(messagesByContainer[key], protectedObjectDetails,
                                featureHelper, cloudTask.CancellationSource.Token);
                            itemsToReturn.AddRange(res);
                        }
                    }

                    return itemsToReturn;
                }).SelectMany(a => a);

            var saveToDiskFlow = Flow.Create<DetailsBackupMessage>().Grouped(25).SelectAsync(1,
                    current =>
                    {
                        // Each message is wrapped in a factory, so the runner decides when each
                        // save starts and how many run at once.
                        return _saveFilesToFileSystemParallelRunner.RunParallelAsync(current.ToList(), (message) => () =>
                        {
                            return SaveFilesToFileSystemAsync(message,
                                cloudTask, _saveFilesToFileSystemParallelRunner.OnThrottling,
                                featureHelper, ewsProvider, _stageProvider, cloudTask.CancellationSource.Token, teamsApiSupported);
                        });
                    })
                .SelectMany(a => a);

            var sendSuccessResponseFlow = Flow.Create<StageBackupMessage>().Grouped(25)
                .SelectAsync(1, async current => await SendConfirmationSavedFilesAsync(current.ToList(), cloudTask.CancellationSource.Token, featureHelper))
                .SelectMany(a => a);


            // Messages that already failed upstream skip all work and are reported with the
            // success flag false.
            builder.From(broadcastBeforeBackupUserExchangeMessagesFlow)
                .Via(Flow.Create<DetailsBackupMessage>()
                    .Where(w => w.Exception != null)
                    .Select(failedMessage => new ResultBackupMessage(failedMessage.EmailMessage, failedMessage.Action, false, 0,
                        failedMessage.AttachmentsInformation, null, failedMessage.Exception, failedMessage.TeamsEmail, null,
                        failedMessage.TeamsChatMessage, failedMessage.AttachmentsInformation.Select(at => at.Name).ToList()))
                ).To(broadcastMergeForFailedBeforeSave);

            // Only messages accepted by ShouldProcess and having a channel id continue. Messages
            // without a channel id and no exception produce no result from either branch.
            builder.From(broadcastBeforeBackupUserExchangeMessagesFlow)
                .Via(Flow.Create<DetailsBackupMessage>()
                    .Where(w => ShouldProcess(w.Exception) && w.TeamsEmail?.ChannelId != null)
                    .Select(s => new ValueTuple<Office365ChangeType, DetailsBackupMessage>(s.Action, s))
                ).To(broadcastBeforeSendingDetailsMessages);

            // The Delete and non-Delete filters are complementary, so each tuple reaches exactly
            // one of the two branches.
            builder.From(broadcastBeforeSendingDetailsMessages)
                .Via(Flow.Create<(Office365ChangeType, DetailsBackupMessage)>()
                    .Where(w => w.Item1 == Office365ChangeType.Delete)
                    .Select(s => s.Item2)
                )
                .Via(modifyFlow)
                .To(broadcastMergeForFailedBeforeSave);

            builder.From(broadcastBeforeSendingDetailsMessages)
                .Via(Flow.Create<(Office365ChangeType, DetailsBackupMessage)>()
                    .Where(w => w.Item1 != Office365ChangeType.Delete)
                    .Select(s => s.Item2)
                )
                .Via(getAttachmentsInfoFlow)
                .Via(saveMetadataFlow)
                .Via(saveToDiskFlow)
                .Via(sendSuccessResponseFlow)
                .To(broadcastMergeForFailedBeforeSave);


            // Broadcast emits only when both of its outputs demand, so a slow save branch also
            // slows the failed and delete branches.
            return new FlowShape<DetailsBackupMessage, ResultBackupMessage>(broadcastBeforeBackupUserExchangeMessagesFlow.In,
                broadcastMergeForFailedBeforeSave.Out);
        }));
    }
}
