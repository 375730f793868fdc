/*
 * Restores backed-up OneDrive files into a destination user's drive through an Akka.Streams
 * pipeline. RestoreItemsAsync runs the records through MainSource, which checks the destination in
 * batches and drops unchanged files. They then pass through RestoreFlow, where Downloader finds
 * any existing destination item, ActionDecorator picks Add, Update or None, and Sender uploads the
 * staged content and verifies it. PostRestoreFlow updates shared counters, and RestoreSink queues
 * failures in a concurrent dictionary keyed by record Guid. Retry passes rerun only the queued
 * items, and ReRestoreSink removes each one that succeeds or is skipped.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using DriveItem = Microsoft.Graph.DriveItem;
using FileType = JalveBex.Core.Cloud.Models.ProtectedObjectType;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// OneDrive specialisation of the shared restore base: source and destination items are both
    /// Graph DriveItems, folders map to DIRECTORY and files to FILE.
    /// </summary>
    public class OneDriveRestoreFeature : RestoreFeatureBase<DriveItem, DriveItem>
    {
        //Marked as internal for TESTS
        internal override Lazy<FileType> ContainerType => new(() => FileType.DIRECTORY);
        /// <summary>
        /// Besides naming the feature, this value forms part of the storage prefix that
        /// FilterItemsToRestore strips from each record's directory path.
        /// </summary>
        internal override Lazy<string> FeatureName => new(() => "onedrive");
        /// <summary>
        /// Used as the item label in every status log line written by the two sinks.
        /// </summary>
        internal override Lazy<FileType> ItemType => new(() => FileType.FILE);

        /// <summary>
        /// Threshold of 4,194,304 bytes (4 MiB). Sender buffers records smaller than this in memory
        /// and sends them in one request; records of this size or larger go through an upload
        /// session.
        /// </summary>
        private const long SmallFileSize = 4194304;
        /// <summary>
        /// Destination-side Graph operations: lookups, batch gets, uploads and deletes all go
        /// through this provider.
        /// </summary>
        private readonly IOneDriveProvider _oneDriveProvider;
        /// <summary>
        /// Owns the upload sessions opened for large files; RestoreItemsAsync deletes all of them
        /// once every pass has finished.
        /// </summary>
        private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
        /// <summary>
        /// Every destination call is addressed with this account's Id, and its Mail appears in the
        /// operation log lines.
        /// </summary>
        private readonly User _destinationAccount;

        public OneDriveRestoreFeature(
            ILogger logger,
            IPublicCloudRestService cloudRestService,
            IOneDriveProvider oneDriveProvider,
            IProviderBase<DriveItem> providerBase,
            OneDriveUploadSessionHandler uploadSessionHandler,
            FeatureHelper featureHelper,
            User destinationAccount,
            ErrorHandler errorHandler,
            Configuration configuration,
            TransferTimeHandler transferTimeHandler,
            IStageProvider stageProvider,
            ISharePointProvider sharePointProvider)
            : base(
                logger,
                cloudRestService,
                providerBase,
                featureHelper,
                destinationAccount,
                errorHandler,
                configuration,
                transferTimeHandler,
                stageProvider)
        {
            // Stored here because this class uses the provider and account directly, while the
            // base constructor receives only the generic provider.
            _oneDriveProvider = oneDriveProvider;
            _uploadSessionHandler = uploadSessionHandler;
            _destinationAccount = destinationAccount;
        }

        /// <summary>
        /// Despite its name, this stage does not fetch source content. It looks up the item that
        /// already exists at the destination and emits (record, parent container, existing item or
        /// null, ok flag) for ActionDecorator.
        /// </summary>
        internal Flow<(ProtectedObjectVersionListRecord protectedObjectDetails, DriveItem driveItem), (ProtectedObjectVersionListRecord, DriveItem, DriveItem ,bool), NotUsed> Downloader(
            IUserCloudTask task,
            string driveId)
        {
            // The ok flag in the output tells later stages whether this lookup failed; they pass
            // failed items through without work.
            return Flow.Create<(ProtectedObjectVersionListRecord protectedObjectDetails, DriveItem driveItem)>()
                .SelectAsync(1, async current =>
                {
                    try
                    {
                        // Builds the destination path from the parent container's path plus the
                        // record name, with no timestamp, so it is the path an Add would write to.
                        var filePath = GetFilePath(current.driveItem, current.protectedObjectDetails.Name);
                        // The 324-character limit decides between lookup by path and lookup by
                        // parent id plus name. Without a parent there is no fallback, so an
                        // over-long path fails the item.
                        if (filePath.Length > 324 && current.driveItem == null)
                        {
                            throw new OneDriveMaxPathLengthException(current.protectedObjectDetails.Guid);
                        }
                        // Example: a 100-character path is looked up by path; a 400-character path
                        // with a known parent is looked up under that parent's Id.
                        if (filePath.Length <= 324)
                        {
                            var item = _oneDriveProvider.GetDriveItemByPath(_destinationAccount.Id, filePath);
                            return (current.protectedObjectDetails, current.driveItem, item, true);
                        }

                        // Only reached for paths over 324 characters, which means the parent is
                        // non-null after the check above.
                        var driveItem =
                            await _oneDriveProvider.GetDriveItemByParent(_destinationAccount.Id, current.driveItem?.Id, current.protectedObjectDetails.Name);
                        return (current.protectedObjectDetails, current.driveItem, driveItem, true);
                    }
                    catch (Exception e)
                    {
                        // A failed lookup does not stop the stream. The error is recorded against
                        // the record Guid and the item is emitted with ok = false, so it ends up
                        // in the retry queue.
                        Logger.ErrorWithSource(e, "has thrown an exception", nameof(OneDriveRestoreFeature), nameof(Downloader));
                        ErrorHandler.SetError(current.protectedObjectDetails.Guid, e);
                        return (current.protectedObjectDetails, current.driveItem, null, false);
                    }
                });
        }

        /// <summary>
        /// Supplies the "driveId" entry that RestoreItemsAsync reads from additionalData; the id of
        /// the user's primary drive is later passed to upload sessions.
        /// </summary>
        internal override async Task<Dictionary<string, object>> GetAdditionalDataAsync(IUserCloudTask task, User user)
        {
            var drive = await _oneDriveProvider.GetUserPrimaryDrive(user.Id);

            return new Dictionary<string, object>
            {
                { "driveId", drive.Id }
            };
        }

        /// <summary>
        /// Terminal stage for retry passes. It shrinks filesToReRestore as items succeed or are
        /// skipped, so the loop in RestoreItemsAsync stops once the dictionary is empty or the
        /// retry budget is used up.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem, bool restored, bool skipped ), Task<Done>> ReRestoreSink(
            CancellationToken token,
            IUserCloudTask task,
            string userAccountEmail,
            string destinationAccount,
            ConcurrentDictionary<string, (ProtectedObjectVersionListRecord protectedObjectDetails, DriveItem driveItem)> filesToReRestore,
            int retryCount,
            bool showMoveToQueueMessage)
        {
            // ForEach runs the handler for one element at a time, so the logging and dictionary
            // removal here happen in stream order.
            return Sink.ForEach<(ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem, bool restored, bool skipped )>(current =>
            {
                var needToDownloadSourceFileNullable = GenerateFileDetailInformation(current.sourceFile);
                var informationForOperationLog = needToDownloadSourceFileNullable + $"\tRestored to {destinationAccount}";
                // Restored and skipped should not both be set. If they are, this is logged as an
                // error and the item is still treated as restored by the branch below.
                if (current.restored && current.skipped)
                {
                    Logger.Error("File: {id} is restored and skipped", current.sourceFile.Guid);
                }
                // A restored item is logged twice, once as a status line and once as a
                // tab-separated operation log entry.
                if (current.restored)
                {
                    Logger.Information(
                        @"{@item} '{@versionGuid}', action '{@action}', status 'completed'",
                        ItemType.Value, current.sourceFile.Guid, Office365ChangeType.ReRestore);
                    Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Restore Completed", userAccountEmail, "OneDrive", informationForOperationLog);
                    // Removing the Guid keeps the item out of any later retry pass. Values
                    // enumerated for the current pass are a snapshot, so removal does not disturb
                    // it.
                    filesToReRestore.TryRemove(current.sourceFile.Guid, out _);
                }
                else if (current.skipped)
                {
                    Logger.Information(
                        @"{@item} '{@versionGuid}', action '{@action}', status 'skipped'",
                        ItemType.Value, current.sourceFile.Guid, Office365ChangeType.ReRestore);
                    Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Skipped", userAccountEmail, "OneDrive", informationForOperationLog);
                    filesToReRestore.TryRemove(current.sourceFile.Guid, out _);
                }
                else
                {
                    // showMoveToQueueMessage is false only on the final pass. Until then a failure
                    // is logged as queued, and the item stays in the dictionary for the next pass.
                    if (showMoveToQueueMessage)
                    {
                        Logger.Error(
                            "{@item} '{@versionGuid}', action '{@action}', status 'failed, moved to queue (#{retryCount})'",
                            ItemType.Value, current.sourceFile.Guid, Office365ChangeType.ReRestore, retryCount);
                    }
                    else
                    {
                        // Last pass: the failure is final. It is written to the operation log; the
                        // item counts as failed because it is neither restored nor skipped.
                        Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Restore Failed", userAccountEmail, "OneDrive", informationForOperationLog);

                        Logger.Error(
                            "{@item} '{@versionGuid}', action '{@action}', status 'failed (#{retryCount})'",
                            ItemType.Value, current.sourceFile.Guid, Office365ChangeType.ReRestore, retryCount);

                    }

                }
            });
        }

        /// <summary>
        /// Chains Downloader, ActionDecorator and Sender into one reusable flow. RestoreItemsAsync
        /// materialises it once for the main run and once per retry pass.
        /// </summary>
        internal Flow<(ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem), (ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem, bool restored, bool skipped), NotUsed> RestoreFlow(IUserCloudTask task, string driveId)
        {
            // The graph is a linear chain. Broadcast and Merge with a single port each only
            // provide the inlet and outlet for the FlowShape.
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                var broadcast = builder.Add(new Broadcast<(ProtectedObjectVersionListRecord, DriveItem)>(1));
                var merge = builder.Add(new Merge<(ProtectedObjectVersionListRecord, DriveItem ,bool, bool)>(1));

                var downloader = Downloader(task, driveId);
                var decorator = ActionDecorator(task);
                var sender = Sender(task, driveId);

                // Each of the three stages is handed to FlowHelpers.Balancer together with
                // Configuration.ConcurrencySize, so all three share the same concurrency setting.
                builder.From(broadcast)
                    .Via(FlowHelpers.Balancer(downloader, Configuration.ConcurrencySize))
                    .Via(FlowHelpers.Balancer(decorator, Configuration.ConcurrencySize))
                    .Via(FlowHelpers.Balancer(sender, Configuration.ConcurrencySize))
                    .To(merge);

                return new FlowShape<(ProtectedObjectVersionListRecord, DriveItem), (ProtectedObjectVersionListRecord, DriveItem, bool, bool)>(broadcast.In, merge.Out);
            }));
        }

        /// <summary>
        /// Decides which records need restoring by looking up their destination counterparts in
        /// Graph batch requests. It drops unchanged files, counts them as skipped, and emits the
        /// rest with the destination item found, or null.
        /// </summary>
        private Flow<ProtectedObjectVersionListRecord, (ProtectedObjectVersionListRecord, DriveItem), NotUsed> FilterItemsToRestore(
            CancellationToken token,
            IUserCloudTask task,
            DriveItem entryPoint,
            Dictionary<string, DriveItem> restoredSourceContainers)
        {
            // A batch closes at four records or after one second, whichever comes first. Guids
            // within a batch must be unique, because ToDictionary throws on a duplicate key and
            // would fail the stream.
            return Flow.Create<ProtectedObjectVersionListRecord>()
                .GroupedWithin(4, TimeSpan.FromSeconds(1))
                .Select(items => items.ToDictionary(kvp => kvp.Guid, kvp => kvp))
                .SelectAsync(1, async driveItems =>
                {
                    var driveItemRequest = driveItems.Select(di =>
                    {
                        // Without an entry point the path is taken relative to the drive root.
                        var driveItemPath = entryPoint != null ? entryPoint.GetPath() : string.Empty;
                        // Stored directory paths begin with this prefix; its length is cut from
                        // the front of the full path below.
                        var selridorPath = $"/{CloudName.Value}\\{FeatureName.Value}\\" ;
                        // Example with a cloud name of x: the prefix "/x\onedrive\" is 12
                        // characters, so "/x\onedrive\Docs" + "\Sub\" + "a.txt" becomes
                        // "Docs\Sub\a.txt". A shorter full path makes Substring throw.
                        var currentContainerPath = (di.Value.Directory.Path + "\\" + di.Value.Directory.Name + "\\" + di.Value.Name).Substring(selridorPath.Count());
                        currentContainerPath = Path.Combine(driveItemPath, currentContainerPath);

                        // The parent id starts as the directory's id in the source system. If that
                        // directory was recreated in this run, its new destination item id
                        // replaces it, and this id is used for the parent-based lookup.
                        var parent = di.Value.Directory.ExternalSourceId;
                        if (restoredSourceContainers.ContainsKey(di.Value.Directory.Guid))
                        {
                            parent = restoredSourceContainers[di.Value.Directory.Guid]?.Id;
                        }

                        // Each request is keyed by the record Guid, so responses can be matched
                        // back through driveItems. Paths of up to 324 characters use the path URL;
                        // longer ones use parent id plus name.
                        var r = new BatchRequest(di.Key,
                            currentContainerPath.Length <= 324
                                ? _oneDriveProvider.GetUrlForDriveItemByPath(_destinationAccount.Id, currentContainerPath)
                                : _oneDriveProvider.GetUrlForDriveItemByParentId(_destinationAccount.Id, parent, di.Value.Name));
                        return r;
                    }).ToList();

                    // One round trip resolves the whole batch; each response carries its request
                    // id and a status.
                    var batchResult = await _oneDriveProvider.BatchGet<DriveItem>(driveItemRequest, token);

                    var todo = new List<(ProtectedObjectVersionListRecord source, DriveItem? target)>();
                    // A failed lookup is not treated as "unchanged": the record goes on to restore
                    // with no known destination item.
                    foreach (var error in batchResult.Where(r => r.Status == BatchResponseStatus.Failed))
                    {
                        var p = driveItems[error.Id];
                        todo.Add((p, null));
                        Logger.WarningWithSource("Can't get information for file: {guid}", nameof(OneDriveRestoreFeature), nameof(FilterItemsToRestore), p.Guid);
                    }
                    // Nothing found at the destination comes back without an item.
                    foreach (var response in batchResult.Where(r => r.Status != BatchResponseStatus.Failed))
                    {
                        var p = driveItems[response.Id];
                        // Records with no hash that are not deleted are compared by modification
                        // time instead of by hash.
                        if (string.IsNullOrEmpty(p.QuickXorHash) && p.ProtectedObjectDeleted is false) //In case directory
                        {
                            if (string.IsNullOrWhiteSpace(response.Value?.Id))
                            {
                                todo.Add((driveItems[response.Id], response.Value));
                            }
                            else
                            {
                                // Equal times mean the destination already has this version.
                                // Example: a record LastWriteDate of 1000 ms and a destination
                                // last-write time of 1000 ms is skipped; 1001 ms would be
                                // restored.
                                if (response.Value.GetLastWriteTimeAsMiliseconds() != p.LastWriteDate)
                                {
                                    todo.Add((driveItems[response.Id], response.Value));
                                }
                                else
                                {
                                    _totalSkippedItemsCount.IncrementAndGet();
                                    Logger.Information("Skipping file: {objectId} modification time equals", p.Guid);
                                }
                            }
                        }
                        else
                            //At least hash is not existing in case of deleted
                            if (p.QuickXorHash != response.Value?.File?.Hashes?.QuickXorHash && p.ProtectedObjectDeleted is false)
                            {
                                // The hashes differ and the record is not deleted, so the file is
                                // restored. Records marked deleted never reach this line and are
                                // always counted as skipped.
                                todo.Add((driveItems[response.Id], response.Value));
                            }
                            else
                            {
                                // Covers matching hashes and deleted records alike; both are
                                // counted in the shared skipped counter as well as in the progress
                                // below.
                                _totalSkippedItemsCount.IncrementAndGet();
                                Logger.Information("Skipping file: {objectId} hash equals", p.Guid);
                            }
                    }

                    FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: driveItems.Count() - todo.Count(), skippedSize: driveItems.Sum(x => x.Value.Size) - todo.Sum(x => x.source.Size)));
                    return todo;
                })
                .SelectMany(todo => todo);
        }

        /// <summary>
        /// Runs the full restore for one set of records and then retries the failures.
        /// additionalData must be non-null and hold the "driveId" string produced by
        /// GetAdditionalDataAsync, or the first line throws.
        /// </summary>
        internal override async Task RestoreItemsAsync(IUserCloudTask task, IEnumerable<ProtectedObjectVersionListRecord> includeInRestoreItems, DriveItem entryPoint, Dictionary<string, DriveItem> restoredSourceContainers, DriveItem currentContainer, Dictionary<string, object>? additionalData = null)
        {
            // The cast with as yields null when the entry is not a string; driveId is only passed
            // on to upload sessions for large files.
            var driveId = additionalData["driveId"] as string;

            // A dedicated actor system and materializer serve the main run and every retry pass,
            // and both are disposed when the method returns.
            using var system = ActorSystem.Create("system", ActorConfiguration);
            using var materializer = system.Materializer();

            // Shared retry queue: RestoreSink adds failures keyed by Guid, ReRestoreSink removes
            // items that have finished, and the loop below reads it.
            var filesToReRestore =
                new ConcurrentDictionary<string, (ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem)>();

            var mainSource =
                MainSource(task.CancellationSource.Token, includeInRestoreItems, task, entryPoint, restoredSourceContainers);
            var restoreFlow = RestoreFlow(task, driveId);
            var postRestore = PostRestoreFlow(task);
            var preRestore = PreResotoreFlow();
            var restoreSink = RestoreSink(task.UserEmail, _destinationAccount.Mail, filesToReRestore);

            // The main pass must complete before retries start, because the retry loop reads the
            // queue that this pass fills.
            await mainSource.Via(preRestore).Via(restoreFlow).Via(postRestore).RunWith(restoreSink, materializer);

            // Example with Retries = 3: passes 1 and 2 log failures as queued, pass 3 logs them as
            // final. With Retries = 0 no retry runs and failures are just cleared.
            var retryCount = 0;
            while (++retryCount <= Configuration.Retries && filesToReRestore.Any())
            {
                // Decides how ReRestoreSink reports a failure: a queued message on earlier passes,
                // a final "Restore Failed" entry on the last one.
                var showMoveToQueueMessage = retryCount < Configuration.Retries;
                // Retry items skip FilterItemsToRestore and PreResotoreFlow. They go straight into
                // restoreFlow, so the processed counter is not incremented again.
                var itemsForReTry = Source.From(filesToReRestore.Values);

                //Calling second time just to move error items to end of chart
                await itemsForReTry
                    .Via(restoreFlow)
                    .Via(postRestore)
                    .RunWith(ReRestoreSink(task.CancellationSource.Token, task, task.UserEmail, _destinationAccount.Mail, filesToReRestore, retryCount, showMoveToQueueMessage), materializer);
            }

            //Long upload session adds load to memory even when disposed, filling memory with trash
            await _uploadSessionHandler.DeleteAllAsync(_oneDriveProvider);

            // Items that are still failed after the last pass are dropped here; their errors
            // remain recorded in ErrorHandler.
            filesToReRestore.Clear();
        }

        /// <summary>
        /// Counts each item that leaves the filter on the main pass, that is, every item that will
        /// actually be attempted.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord, DriveItem), (ProtectedObjectVersionListRecord, DriveItem), NotUsed> PreResotoreFlow()
        {
            return Flow.Create<(ProtectedObjectVersionListRecord, DriveItem)>()
                .Select(current =>
                {
                    // The counter is shared with the base class; IncrementAndGet keeps it correct
                    // while stages run concurrently.
                    _totalProcessedItemsCount.IncrementAndGet();

                    return current;

                });
        }

        /// <summary>
        /// Turns per-item outcomes into shared counters and progress. It runs on both the main and
        /// the retry passes, so each outcome is counted in the pass where it happens.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem, bool restored, bool skipped), (ProtectedObjectVersionListRecord, DriveItem , bool, bool), NotUsed> PostRestoreFlow(IUserCloudTask task)
        {
            return Flow.Create<(ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem, bool restored, bool skipped)>()
                .Select(current =>
                {
                    // Skips decided by ActionDecorator are counted here, separately from those
                    // already counted in FilterItemsToRestore.
                    if (current.skipped)
                    {
                        _totalSkippedItemsCount.IncrementAndGet();
                        FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: 1));
                    }

                    if (current.restored)
                    {
                        _successItemsCount.IncrementAndGet();
                        // Clears any error recorded by an earlier failed stage or pass, so an item
                        // that succeeds on retry is not reported as failed.
                        ErrorHandler.ClearError(current.sourceFile.Guid);
                        FeatureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulObjects: 1));
                    }
                    
                    return current;
                });
        }

        /// <summary>
        /// Terminal stage of the main pass. It writes status and operation log lines and puts every
        /// item that is neither restored nor skipped into the retry queue.
        /// </summary>
        internal Sink<(ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem, bool restored, bool skipped ), Task<Done>> RestoreSink(string userAccountEmail, string destinationAccount,
            ConcurrentDictionary<string, (ProtectedObjectVersionListRecord protectedObjectDetails, DriveItem driveItem)> itemsToReRestore)
        {
            return Sink.ForEach<(ProtectedObjectVersionListRecord sourceFile, DriveItem driveItem, bool restored, bool skipped )>(current =>
            {
                var needToDownloadSourceFileNullable = GenerateFileDetailInformation(current.sourceFile);
                var informationForOperationLog = needToDownloadSourceFileNullable + $"\tRestored to {destinationAccount}";
                // Restored takes precedence over skipped in the branches below, so an item with
                // both flags is logged once as completed.
                if (current.restored && current.skipped)
                {
                    Logger.Error("File: {id} is restored and skipped", current.sourceFile.Guid);
                }
                if (current.restored)
                {
                    Logger.Information(
                        "{item} '{versionGuid}', action '{action}', status 'completed'",
                        ItemType.Value, current.sourceFile.Guid, Office365ChangeType.Restore);
                    Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Restore Completed", userAccountEmail, "OneDrive", informationForOperationLog);
                }
                else if (current.skipped)
                {
                    Logger.Information(
                        "{item} '{versionGuid}', action '{action}', status 'skipped'",
                        ItemType.Value, current.sourceFile.Guid, Office365ChangeType.Restore);
                    Logger.Information("\t{operation}\t{account}\t{type}\t\t{@object}", "Skipped", userAccountEmail, "OneDrive", informationForOperationLog);
                }
                else
                {
                    // No operation log entry is written for failures here; the final "Restore
                    // Failed" entry comes from ReRestoreSink on the last pass.
                    Logger.Information(
                        "{item} '{versionGuid}', action '{action}', status 'failed, moved to queue'",
                        ItemType.Value, current.sourceFile.Guid, Office365ChangeType.Restore);
                    // TryAdd keeps the first entry for a Guid. The stored pair is the record with
                    // its parent container, which is the shape restoreFlow accepts.
                    itemsToReRestore.TryAdd(current.sourceFile.Guid, (current.sourceFile, current.driveItem));
                }
            });
        }

        /// <summary>
        /// Uploads one file and checks the result, emitting (record, parent, restored, skipped). An
        /// item that has failed earlier passes through with both flags false, so it still reaches
        /// the sink and gets queued.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord, DriveItem , Office365ChangeType, bool), (ProtectedObjectVersionListRecord, DriveItem , bool, bool), NotUsed> Sender(IUserCloudTask task, string driveId)
        {
            return Flow.Create<(ProtectedObjectVersionListRecord, DriveItem , Office365ChangeType, bool)>()
                .SelectAsync(1, async current =>
                {
                    var restored = false;
                    var skipped = false;
                    try
                    {
                        // For a failed item Item4 is false, so the restored flag returned here is
                        // false as well.
                        if (!current.Item4)
                        {
                            return (current.Item1, current.Item2, current.Item4, false);
                        }
                        // Staged content is addressed by parent Guid and record Guid;
                        // FinishWithStream in the finally block releases it.
                        var parameters = new GuidStreamParameters(current.Item1.ParentGuid, current.Item1.Guid);
                        await using var stream = await StageProvider.GetReadStreamAsync(parameters, task.CancellationSource.Token);
                        
                        // The stream length, not the record Size, is what gets reported to
                        // progress after a successful restore.
                        var fileSize = stream.Length;
                        DriveItem uploadedFile = null;

                        // An Update writes to a timestamped copy beside the original, while an Add
                        // writes to the original name.
                        var destinationFilePath = GetFilePath(current.Item2, current.Item1.Name,
                            current.Item3 == Office365ChangeType.Update);

                        // Comparing against the record's relative path detects names that changed,
                        // such as timestamped updates.
                        var preferredSourceFileName = current.Item1.GetRelativePath();

                        // Once set, the new name appears in every later operation log line for
                        // this record through GenerateFileDetailInformation.
                        if (destinationFilePath != preferredSourceFileName)
                        {
                            current.Item1.DifferentNameRestored = destinationFilePath;
                        }

                        // The size category comes from the record Size, not the stream length.
                        // Example: a 4,194,303-byte record is buffered; a 4,194,304-byte record
                        // uses an upload session.
                        switch (current.Item1.Size)
                        {
                            //This is to avoid memory stream overhead for large files
                            case < SmallFileSize:
                            {
                                // The whole small file is copied into memory so it can be sent in
                                // a single create request.
                                await using var memoryStream = new MemoryStream();
                                await stream.CopyToAsync(memoryStream);
                                // CopyToAsync leaves the position at the end, so it is rewound to
                                // let the upload read from the start.
                                memoryStream.Position = 0;

                                switch (current.Item3)
                                {
                                    // None means the destination already matches. Nothing is
                                    // uploaded, uploadedFile stays null, and verification below is
                                    // not entered.
                                    case Office365ChangeType.None: //Skipping
                                        skipped = true;
                                        break;
                                    case Office365ChangeType.Add:
                                    case Office365ChangeType.Update:
                                        // The same 324-character rule as in Downloader applies:
                                        // over-long paths need a parent id. Without one the item
                                        // fails and is queued.
                                        if (destinationFilePath.Length > 324 && current.Item2 == null)
                                        {
                                            throw new OneDriveMaxPathLengthException(current.Item1.Guid);
                                        }
                                        if (destinationFilePath.Length <= 324)
                                        {
                                            uploadedFile = await _oneDriveProvider.CreateFileByPathAsync(_destinationAccount.Id, destinationFilePath, memoryStream);
                                        }
                                        else
                                        {
                                            // For the parent-based create only the last path
                                            // segment is needed, which is the possibly timestamped
                                            // file name.
                                            var folderName = Path.GetFileName(destinationFilePath);
                                            uploadedFile = await _oneDriveProvider.CreateFileByParentAsync(_destinationAccount.Id, current.Item2.Id, folderName, memoryStream);
                                        }

                                        break;
                                    default:
                                        throw new NotSupportedException();
                                }

                                break;
                            }
                            default:
                                switch (current.Item3)
                                {
                                    case Office365ChangeType.None: //Skipping
                                        skipped = true;
                                        break;
                                    case Office365ChangeType.Add:
                                    case Office365ChangeType.Update:
                                        // Large files pass both the parent id and the full path,
                                        // plus the total size, to the session upload; the
                                        // 324-character check is not applied on this branch.
                                        uploadedFile = await _oneDriveProvider.UploadFileSessionAsync(
                                            _uploadSessionHandler,
                                            current.Item2?.Id,
                                            current.Item1.Guid,
                                            stream,
                                            destinationFilePath,
                                            driveId,
                                            _destinationAccount.Id, 
                                            current.Item1.Size,
                                            task.CancellationSource.Token);
                                        break;
                                    default:
                                        throw new NotSupportedException();
                                }
                                break;
                        }

                        // Entered whenever the item was not skipped. Any exception during
                        // verification is caught below, and the item is marked failed.
                        if (!skipped || uploadedFile != null)
                        {
                            
                            var sourceHash = current.Item1.QuickXorHash;
                            var destinationHash = uploadedFile.File.Hashes?.QuickXorHash;

                            var sourceSize = current.Item1.Size;
                            var uploadedSize = uploadedFile.Size;

                            // Files with a source hash are verified by QuickXorHash; files without
                            // one fall back to a size check.
                            if (sourceHash != null)
                            {
                                // A mismatch is checked again after a one-minute wait with a fresh
                                // read of the uploaded item, because the destination hash can
                                // change after upload.
                                if (sourceHash != destinationHash)
                                {
                                    Logger.Warning(
                                        "Hash mismatch for file: {sourceFile}. Source hash: {sourceHash}, Destination hash: {uploadedHash}. Comparing again.",
                                        current.Item1.Guid, sourceHash, destinationHash);

                                    //Microsoft will change his hashing accordingly
                                    await Task.Delay(TimeSpan.FromMinutes(1));

                                    // The item is re-read by Id, so the second comparison uses the
                                    // hash reported now rather than the one returned by the
                                    // upload.
                                    uploadedFile = await _oneDriveProvider.GetDriveItemByIdAsync(
                                        _destinationAccount.Id,
                                        uploadedFile.Id);

                                    destinationHash = uploadedFile.File.Hashes?.QuickXorHash;

                                    // A second mismatch deletes the upload and marks the item
                                    // failed, so a retry pass uploads it again.
                                    if (sourceHash != destinationHash)
                                    {
                                        Logger.Warning(
                                            "Hash mismatch for file: {sourceFile}. Source hash: {sourceHash}, Destination hash: {uploadedHash}. Comparing again failed.",
                                            current.Item1.Guid, sourceHash, destinationHash);

                                        // The parent id is passed with the uploaded item's Id to
                                        // remove the unverified copy.
                                        await _oneDriveProvider.DeleteAsync(_destinationAccount.Id, current.Item2?.Id,
                                            uploadedFile.Id);
                                        restored = false;
                                    }
                                    else
                                    {
                                        restored = true;
                                    }
                                }
                                else
                                {
                                    restored = true;
                                }
                            }
                            else
                            {
                                //Empty file comparing sizes
                                if (sourceSize > 0 && uploadedSize is 0)
                                {
                                    // Example: a source Size of 500 with an uploaded Size of 0 is
                                    // treated as a bad upload. Source Size 0 with uploaded Size 0
                                    // counts as restored.
                                    Logger.Warning("Different file size for file: {Guid}", current.Item1.Guid);

                                    await _oneDriveProvider.DeleteAsync(_destinationAccount.Id, current.Item2?.Id,
                                        uploadedFile.Id);
                                    restored = false;
                                }
                                else
                                {
                                    restored = true;
                                }
                            }

                        }

                        // Progress is reported only for verified uploads, so failed or skipped
                        // items add no bytes.
                        if (restored)
                        {
                            FeatureHelper.SetProgress(task, fileSize);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in reading, uploading or verifying is recorded against the
                        // Guid and yields restored = false, which sends the item to the retry
                        // queue.
                        Logger.ErrorWithSource(e, "has thrown an exception", nameof(OneDriveRestoreFeature), nameof(Sender));
                        ErrorHandler.SetError(current.Item1.Guid, e);
                        restored = false;
                    }
                    finally
                    {
                        // Runs for every item that reached the stage read, including when the
                        // upload threw, so the staged stream is released on each path.
                        if (current.Item4)
                        {
                            StageProvider.FinishWithStream(current.Item1.Guid);
                        }
                    }

                    return (current.Item1, current.Item2, restored, skipped);

                });
        }

        /// <summary>
        /// Chooses what Sender should do with each file by comparing the record with the existing
        /// destination item: Add, Update, or None to skip. Items that failed earlier, or that throw
        /// here, come out as Unknown with the ok flag false.
        /// </summary>
        private Flow<(ProtectedObjectVersionListRecord, DriveItem, DriveItem, bool), (
            ProtectedObjectVersionListRecord, DriveItem, Office365ChangeType, bool), NotUsed> ActionDecorator(IUserCloudTask task)
        {
            return Flow.FromFunction<(ProtectedObjectVersionListRecord, DriveItem, DriveItem ,bool), (ProtectedObjectVersionListRecord, DriveItem, Office365ChangeType ,bool)>(current =>
            {
                try
                {
                    // An Unknown action with ok = false makes Sender pass the item straight
                    // through as failed.
                    if (current.Item4 is false)
                    {
                        return (current.Item1, current.Item2, Office365ChangeType.Unknown, false);
                    }
                    
                    var action = Office365ChangeType.None;
                    // A missing destination item, or one that is not a file, always leads to a
                    // fresh Add.
                    if (current.Item3?.File == null)
                    {
                        action = Office365ChangeType.Add;
                    }
                    else
                    {
                        // The hash comparison takes priority; modification times are used only
                        // when the record has no hash.
                        var sourceHash = current.Item1.QuickXorHash;
                        var destinationHash = current.Item3.File.Hashes?.QuickXorHash;

                        if (sourceHash != null)
                        {
                            if (sourceHash != destinationHash)
                            {
                                // Update unless overwrite is off and the destination file is
                                // empty. Example: overwrite off and size 0 gives Add, which writes
                                // to the original name. Overwrite off and size 10 gives Update,
                                // which writes a timestamped copy.
                                if ((_overwrite.Value == false && current.Item3.Size == 0) is false)
                                {
                                    action = Office365ChangeType.Update;
                                }
                                else
                                {
                                    action = Office365ChangeType.Add;
                                }
                            }
                            else
                            {
                                action = Office365ChangeType.None;
                                Logger.Information("Skipping file: {objectId} no change", current.Item1.Guid);
                            }
                        }
                        else
                        {
                            // LastWriteDate is Unix milliseconds. If it is null, Value throws and
                            // the catch below marks the item failed.
                            var sourceLastModified = DateTimeOffset.FromUnixTimeMilliseconds(current.Item1.LastWriteDate!.Value).UtcDateTime;
                            // DateTime drops the offset, so the comparison is against the clock
                            // time as the destination reports it.
                            var destinationLastModified = current.Item3.LastModifiedDateTime!.Value.DateTime;
                            // When the times are equal the action stays None, and the file is
                            // skipped without a log line.
                            if (sourceLastModified != destinationLastModified)
                            {
                                if ((_overwrite.Value == false && current.Item3.Size == 0) is false)
                                {
                                    action = Office365ChangeType.Update;
                                }
                                else
                                {
                                    action = Office365ChangeType.Add;
                                }
                            }
                        }
                    }

                    return (current.Item1, current.Item2, action, true);
                }
                catch (Exception e)
                {
                    // Errors here are recorded per Guid like in the other stages, so the item is
                    // retried rather than stopping the stream.
                    Logger.ErrorWithSource(e, "has thrown an exception", nameof(OneDriveRestoreFeature), nameof(ActionDecorator));
                    ErrorHandler.SetError(current.Item1.Guid, e);
                    return (current.Item1, current.Item2, Office365ChangeType.Unknown, false);
                }
            });
        }

        /// <summary>
        /// Combines the parent container's path with the file name. Without a parent, or when the
        /// parent path is empty, the result is just the name, optionally timestamped.
        /// </summary>
        private string? GetFilePath(DriveItem? parent, string name, bool addTimeStamp = false)
        {
            // Starting from an empty string makes Path.Combine return the parent path unchanged.
            var path = "";
            if (parent != null)
            {
                var parentItemPath = parent.GetPath();
                if (!string.IsNullOrEmpty(parentItemPath))
                {
                    path = Path.Combine(path, parentItemPath);
                }
            }

            //Microsoft one drive didn't want to restore files with the same name. 
            //1. When re-restoring we will add time stamp so this usually solved 
            if (addTimeStamp)
            {
                // The name without extension gets three underscores and the local time as
                // yyyy-MM-dd_hh-mm-ss (hh is a 12-hour clock), then the original extension.
                var newNameWithTimeStamp =
                    $"{Path.GetFileNameWithoutExtension(name)}{$"___{DateTime.Now:yyyy-MM-dd_hh-mm-ss}"}{Path.GetExtension(name)}";
                path = Path.Combine(path, newNameWithTimeStamp);
            }
            else
            {
                path = Path.Combine(path, name);
            }

            return path;
        }

        /// <summary>
        /// Entry source of the main pass. It filters records with FilterItemsToRestore, then
        /// replaces the looked-up destination item with the parent container each record should be
        /// restored into.
        /// </summary>
        private Source<(ProtectedObjectVersionListRecord protectedObjectDetails, DriveItem driveItem), NotUsed>
            MainSource(
                CancellationToken token, 
                IEnumerable<ProtectedObjectVersionListRecord> includeInRestoreItems, 
                IUserCloudTask task, 
                DriveItem entryPoint, 
                Dictionary<string,DriveItem> restoredSourceContainers)
        {
            return Source
                .From(includeInRestoreItems)
                .Via(FilterItemsToRestore(token, task, entryPoint, restoredSourceContainers))
                .Via(Flow.FromFunction(
                ((ProtectedObjectVersionListRecord, DriveItem) kpr) =>
                {
                    // The entry point is the default parent. A directory recreated in this run
                    // takes its place, matched by the record's directory Guid.
                    var parent = entryPoint;
                    if (restoredSourceContainers.TryGetValue(kpr.Item1.Directory.Guid, out var parentId))
                    {
                        parent = parentId;
                    }

                    return (kpr.Item1, parent);
                }));
        }

        /// <summary>
        /// Builds the quoted relative path used in operation log lines and appends the new name
        /// when Sender restored the file under a different one.
        /// </summary>
        private string GenerateFileDetailInformation(ProtectedObjectVersionListRecord sourceFile)
        {
            var relativeObjectPath = sourceFile.GetRelativePath();
            var informationForOperationLog = string.IsNullOrEmpty(sourceFile.DifferentNameRestored)
                ? $"'{relativeObjectPath}'"
                : $"'{relativeObjectPath}' Restored as '{sourceFile.DifferentNameRestored}'";

            return informationForOperationLog;
        }

        /// <summary>
        /// Nothing is held for disposal here; upload sessions are removed at the end of
        /// RestoreItemsAsync, and the actor system is disposed there.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            return new ValueTask(Task.CompletedTask);
        }
    }
}
