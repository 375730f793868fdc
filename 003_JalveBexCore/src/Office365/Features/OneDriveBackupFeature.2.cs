/*
 * Backs up a user's OneDrive drive items through Akka.NET streams and reports each item's outcome
 * to the log and the audit log. SynchronizeTreeContainersStructure runs the process: it reads
 * drive items from a source and passes them through counting, backup, exception, post-backup and
 * unprotected-item flows into BackupSink. Items still unprotected afterwards go through the same
 * flows again into ReBackupSink, for a bounded number of passes. The two dictionaries passed by
 * reference are worked on as local copies and written back at the end, and containers raised
 * through AddContainerToSynchronizeEventHandler are returned to the caller.
 */
namespace JalveBex.Core.Office365.Features
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using System.Security.Cryptography;

    using Akka;
    using Akka.Actor;
    using Akka.Streams;
    using Akka.Streams.Dsl;

    using Microsoft.Graph;

    using Newtonsoft.Json;

    using Polly;

    using JalveBex.Core.Providers;
    using JalveBex.Core.SelridorRestCommunication;
    using JalveBex.Core.SelridorRestCommunication.Builders;
    using JalveBex.Core.SelridorRestCommunication.DTO;
    using JalveBex.Core.SelridorRestCommunication.Enum;
    using JalveBex.Core.Office365.Enums;
    using JalveBex.Core.Office365.Models;
    using JalveBex.Core.Office365.Extensions;
    using JalveBex.Core.Office365.DTO;
    using JalveBex.Core.Office365.Responses;
    using JalveBex.Core.Office365.Providers;
    using JalveBex.Core.Office365.Infrastructure;
    using JalveBex.Core.Office365.Infrastructure.Mapping;
    using JalveBex.Core.Office365.Infrastructure.Extension;
    using JalveBex.Core.Office365.Infrastructure.Factories;
    using JalveBex.Core.Infrastructure.Helpers;

    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        internal Sink<(DriveItem Item, Office365ChangeType ChangeType, bool InSync, bool Skipped), Task> BackupSink(string userAccountEmail)
        {
            // Item3 is the in-sync flag and Item4 the skipped flag; an item with either flag set
            // counts as completed and is audited with its skipped flag, while any other item is
            // only logged as queued and is left for the retry passes.
            return Sink.ForEach<(DriveItem, Office365ChangeType, bool, bool)>(current =>
            {
                if (current.Item3 || current.Item4)
                {
                    // Items with a File facet are reported as items, and everything else, such as
                    // folders, as containers.
                    Logger.Information("{@itemType} '{@itemId}', action '{@action}', status 'completed'",
                        current.Item1.File != null ? ItemType.Value : ContainerType.Value, current.Item1.Id, current.Item2);

                    AddToAuditLog(current.Item1, userAccountEmail, "Completed", current.Item2, current.Item4);

                    return;
                }

                Logger.Warning("{@itemType} '{@itemId}', action '{@action}', status 'in queue'",
                    current.Item1.File != null ? ItemType.Value : ContainerType.Value, current.Item1.Id, current.Item2);

                if (current.Item4)
                {
                    AddToAuditLog(current.Item1, userAccountEmail, null, current.Item2, current.Item4);
                }

                return;
            });
        }

        internal Sink<(DriveItem Item, Office365ChangeType ChangeType, bool InSync, bool Skipped), Task> ReBackupSink(OfficeTaskDetails task)
        {
            // Used for retry passes: unlike BackupSink, a skipped item is reported separately with
            // a null audit status, and an item that is neither in sync nor skipped is logged as
            // failed but not audited here, since AddObjectsFailedToAuditLog audits the leftovers
            // once all passes end.
            return Sink.ForEach<(DriveItem, Office365ChangeType, bool, bool)>(current =>
            {
                if (current.Item3)
                {
                    Logger.Information("{@itemType} '{@itemId}', action '{@action}', status 'completed'",
                        current.Item1.File != null ? ItemType.Value : ContainerType.Value, current.Item1.Id, current.Item2);

                    // Only the in-sync branch reaches this call, so the skipped flag is passed as
                    // false.
                    AddToAuditLog(current.Item1, task.UserSettings.User.Email, "Completed", current.Item2, false);

                    return;
                }

                if (current.Item4)
                {
                    Logger.Warning("{@itemType} '{@itemId}', action '{@action}', status 'skipped'",
                        current.Item1.File != null ? ItemType.Value : ContainerType.Value, current.Item1.Id, current.Item2);

                    AddToAuditLog(current.Item1, task.UserSettings.User.Email, null, current.Item2, current.Item4);

                    return;
                }

                Logger.Error("{@itemType} '{@itemId}', action '{@action}', status 'failed'",
                    current.Item1.File != null ? ItemType.Value : ContainerType.Value, current.Item1.Id, current.Item2);
            });
        }

        internal override IEnumerable<ProtectedObjectDetails> SynchronizeTreeContainersStructure(OfficeTaskDetails task,
            IReadOnlyCollection<ProtectedObjectDetails> containers, User sourceAccount, SynchronizationToken synchronizationToken,
            ref ConcurrentDictionary<string, DriveItem> unprotectedItems, ref ConcurrentDictionary<string, DriveItem> protectedItems)
        {
            // The flows work on these copies, and the caller's dictionaries are replaced only
            // after every pass has finished.
            var unprotectedItemsMap = new ConcurrentDictionary<string, DriveItem>(unprotectedItems);
            var protectedItemsMap = new ConcurrentDictionary<string, DriveItem>(protectedItems);

            // With ForceFullBackup set, only the container whose Path is "/" plus CloudName and
            // whose Name equals FeatureName is kept; otherwise every supplied container is used.
            var workingContainers = new LockingList<ProtectedObjectDetails>(
                task.Options.ForceFullBackup ? containers.Where(c => c.Path == $"/{CloudName.Value}" && c.Name == FeatureName.Value) : containers);

            var containersToSynchronize = new ConcurrentDictionary<string, ProtectedObjectDetails>();

            // Containers are keyed by ExternalSourceId, so a container raised twice keeps its
            // latest version, and null arguments are ignored.
            AddContainerToSynchronizeEventHandler += (_, pod) =>
            {
                if (pod != null)
                {
                    containersToSynchronize[pod.ExternalSourceId] = pod;
                }
            };

            // The actor system and materializer are disposed at the end of this block, so the
            // first run and all retry runs must complete inside it.
            using (var system = ActorSystem.Create("system", ActorConfiguration))
            using (var materializer = system.Materializer())
            {
                // These calls block, so the collecting stage is always reported before the source
                // is built and the processing stage after it.
                SendTaskStageAsync(task.Guid, TaskStage.ONEDRIVE_COLLECTING).GetAwaiter().GetResult();

                var source = GetSourceAsync(task, unprotectedItemsMap.Values, sourceAccount.Id, null, synchronizationToken, task.CancellationSource.Token).GetAwaiter().GetResult();

                SendTaskStageAsync(task.Guid, TaskStage.ONEDRIVE_PROCESSING).GetAwaiter().GetResult();

                var preBackupFlow = PreBackupFlow();
                var backupFlow = BackupDriveItemsFlow(task, workingContainers, sourceAccount);
                var exceptionFlow = ExceptionFlow();
                var postBackupFlow = PostBackupFlow(task);
                var unprotectedFlow = UnprotectedItemsFlow(unprotectedItemsMap, protectedItemsMap);

                var backupSink = BackupSink(task.UserSettings.User.Email);
                var reBackupSink = ReBackupSink(task);

                // Blocks until the sink completes, so the retry loop below sees the unprotected
                // map as the first pass left it.
                source
                    .Via(preBackupFlow)
                    .Via(backupFlow)
                    .Via(exceptionFlow)
                    .Via(postBackupFlow)
                    .Via(unprotectedFlow)
                    .RunWith(backupSink, materializer).GetAwaiter().GetResult();

                var index = 0;

                // With Retries set to 3, at most three extra passes run, for index values 1, 2 and
                // 3; the loop ends sooner once the map is empty, so the pipeline must remove items
                // from it when they succeed, or every retry pass runs.
                while ((++index) <= Configuration.Retries && unprotectedItemsMap.Any())
                {
                    // PreBackupFlow is left out of retries, so items are not counted twice.
                    Source.From(unprotectedItemsMap.Values)
                        .Via(backupFlow)
                        .Via(exceptionFlow)
                        .Via(postBackupFlow)
                        .Via(unprotectedFlow)
                        .RunWith(reBackupSink, materializer).GetAwaiter().GetResult();
                }

                // Whatever stays in the unprotected map after the retries is audited as failed.
                AddObjectsFailedToAuditLog(task.CancellationSource.Token, unprotectedItemsMap, task, task.UserSettings.User.Email);

                TrySetGlobalSynchronizationToken(_driveItemProvider.SynchronizationToken);

                // Fresh dictionaries are handed back through the ref parameters before the local
                // maps are cleared.
                unprotectedItems = new ConcurrentDictionary<string, DriveItem>(unprotectedItemsMap);
                unprotectedItemsMap.Clear();

                protectedItems = new ConcurrentDictionary<string, DriveItem>(protectedItemsMap);
                protectedItemsMap.Clear();
            }

            // Only containers not marked deleted are returned.
            return containersToSynchronize.Values.Where(c => c.Deleted == false);
        }

        // Methods >>>>

        private Flow<DriveItem, (DriveItem Item, Office365ChangeType ChangeType, bool InSync, bool Skipped, Exception exception), NotUsed> BackupDriveItemsFlow(OfficeTaskDetails task,
            LockingList<ProtectedObjectDetails> workingContainers, User sourceAccount)
        {
            // Each incoming item is sent to a folder branch and a file branch, each of which
            // filters out the other kind, and the results are merged into one stream; an item that
            // is neither a folder nor a file is dropped.
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // Broadcast emits only when both outputs have demand, so a slow file branch also
                // holds back folders.
                var broadcast = builder.Add(new Broadcast<DriveItem>(2, false));
                var merge = builder.Add(new Merge<(DriveItem, Office365ChangeType, bool, bool, Exception)>(2, false));

                var syncFolderFlow = SynchronizeDriveFolder(task, workingContainers);
                var filesFlow = SynchronizeDriveFile(task, workingContainers, sourceAccount);

                builder.From(broadcast).Via(Flow.Create<DriveItem>().Where(i => i.IsDriveFolder())).Via(syncFolderFlow).To(merge);
                // File processing is spread across ConcurrencySize parallel copies of the file
                // flow, and Merge does not keep input order.
                builder.From(broadcast).Via(Flow.Create<DriveItem>().Where(i => i.IsDriveFile())).Via(filesFlow.Balancer(Configuration.ConcurrencySize)).To(merge);

                return new FlowShape<DriveItem, (DriveItem, Office365ChangeType, bool, bool, Exception)>(broadcast.In, merge.Out);
            }));
        }

        private Flow<DriveItem, DriveItem, NotUsed> PreBackupFlow()
        {
            // Items are handled one at a time and passed on unchanged; each folder waits one
            // second before it is counted, so 10 folders add at least 10 seconds, while files are
            // only counted.
            return Flow.Create<DriveItem>()
                .Buffer(1, OverflowStrategy.Backpressure)
                .SelectAsync(1, async current =>
                {
                    if (current.IsDriveFolder())
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));

                        _totalContainersCount.IncrementAndGet();
                    }

                    if (current.IsDriveFile())
                    {
                        _totalItemsCount.IncrementAndGet();
                    }

                    return current;
                });
        }
    }
}
