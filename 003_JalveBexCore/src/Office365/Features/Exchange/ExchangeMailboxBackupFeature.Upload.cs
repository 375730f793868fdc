/*
 * Builds an Akka Streams flow that takes message items with their protected-object details, change
 * type and a string, and passes them through three batched stages in order: sending metadata,
 * saving files to the file system, then sending save confirmations. Each stage gathers elements
 * into a batch, processes it, and flattens the results back into single elements. The output keeps
 * the details, item and change type, and adds two flags and an exception for each item.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using User = Microsoft.Graph.User;
using Serilog;
using System;
using System.Linq;

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
    #region Feature Step Implementation

    private Flow<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string), (ProtectedObjectDetails, MessageItem, Office365ChangeType, bool, bool, Exception), NotUsed> UploadFilesToBackup(
        ICloudTask task,
        User sourceAccount) => Flow.FromGraph(
            GraphDsl.Create(builder =>
            {
                // The save stage takes batches of 100 when the memory-tweaks toggle is disabled
                // and 20 otherwise.
                var groupSize = _featureToggleManager.IsDisable(FeatureToggleId.GetMemoryTweaks)
                    ? 100
                    : 20;

                // One-port Broadcast and Merge serve as the graph's single inlet and outlet, so
                // the linear chain can be returned as a FlowShape.
                var broadcast = builder.Add(new Broadcast<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string)>(1));
                var merge = builder.Add(new Merge<(ProtectedObjectDetails, MessageItem, Office365ChangeType, bool, bool, Exception)>(1));
                // The metadata and confirmation stages get the task's cancellation token, while
                // the save stage gets the whole task and source account.
                var fetchStreamFiles = SendMetadataFiles(task.CancellationSource.Token);
                var saveFilesToFileSystemFlow = SaveFilesToFileSystem(task, sourceAccount);
                var sendConfirmationSaveFlow = SendConfirmationSavedFiles<MessageItem>(task.CancellationSource.Token);

                // GroupedWithin emits when the count is reached or the time runs out. For example,
                // 30 items arriving within 5 seconds go on as one batch of 30. The first Select
                // appends false as an eighth element before the save stage.
                builder.From(broadcast)
                    .Via(Flow.Create<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string)>()
                        .GroupedWithin(100, TimeSpan.FromSeconds(5))
                        .Via(fetchStreamFiles)
                        .SelectMany(s => s)
                        .Select(s => (s.Item1, s.Item2, s.Item3, s.Item4, s.Item5, s.Item6, s.Item7, false)))
                    .Via(Flow.Create<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string, FileMetadataResponse, bool, Exception, bool)>()
                        .GroupedWithin(groupSize, TimeSpan.FromMinutes(1))
                        .Via(saveFilesToFileSystemFlow)
                        .SelectMany(s => s))
                    .Via(Flow.Create<StageObject<MessageItem>>()
                        .GroupedWithin(100, TimeSpan.FromSeconds(5))
                        .Via(sendConfirmationSaveFlow)
                        .SelectMany(s => s)
                        .Select(s => (s.Item1, s.Item2, s.Item3, s.Item5, s.Item6, s.Item7)))
                    .To(merge);

                return new FlowShape<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string), (ProtectedObjectDetails, MessageItem, Office365ChangeType, bool, bool, Exception)>(broadcast.In, merge.Out);
            }));

    #endregion Feature Step Implementation
}
