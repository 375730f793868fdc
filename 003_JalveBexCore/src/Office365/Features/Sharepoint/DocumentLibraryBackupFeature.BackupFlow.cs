/*
 * Builds the Akka.Streams pipeline that turns each (drive, synchronization token, drive item)
 * tuple into backup results. Items first pass one at a time through a stage that attaches a change
 * action and either produces a result directly (unknown actions, unchanged files, folder actions)
 * or leaves the destination null so that the file goes on to a file sub-graph. That sub-graph
 * sends deletions to a delete stage. It batches other file changes in groups of 25 for metadata
 * upload, saves their content with configurable concurrency, then confirms saved files in groups
 * of 25. Staged files marked for deletion are looked up by external id and sent to the same delete
 * stage, and all paths merge into one result stream whose order can differ from the input order.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using Microsoft.SharePoint.Client.Sharing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
    {
        /// <summary>
        /// Returns a flow blueprint only, so nothing runs until it is materialized;
        /// privateChannelName is passed only to ExecuteDriveFolderActionAsync and
        /// VerifyContainersToReprocess.
        /// </summary>
        internal Flow<(Drive, SynchronizationToken, DriveItem), ResultBackupDriveItem, NotUsed> BackupFlow(
            ConcurrentQueue<ResultBackupDriveItem> concurrentBackupResult,
            ICollection<ProtectedObjectDetails> protectedContainers,
            ISharePointCloudTask cloudTask,
            HttpMessageHandler httpMessageHandler,
            string privateChannelName = null)
        {
            // Parallelism 1 handles one tuple at a time in arrival order, so an item's decoration,
            // any removal for a moved file and the reprocessing check all finish before the next
            // item starts.
            var processItemsGraph = Flow
                .Create<(Drive Drive, SynchronizationToken SynchronizationToken, DriveItem DriveItem)>()
                .SelectAsync(1, async current =>
                {
                    var driveItem = await DecorateDriveItemWithActionAsync(concurrentBackupResult, protectedContainers, cloudTask, current.DriveItem, current.Drive);
                    // Anything that is not a drive file is treated as a folder and can reach the
                    // folder case below.
                    var itemIsFile = driveItem.DriveItem.IsDriveFile() ? DriveItemType.File : DriveItemType.Folder;
                    ProcessItem processItem;
                    // Case order matters: Unknown is matched first for files and folders alike, so
                    // the folder case only sees known actions, and a file whose action is not
                    // Unknown, None or Move falls to default.
                    switch (driveItem.Action)
                    {
                        case Office365ChangeType.Unknown:
                            // Unknown items get a result at once with the last argument false, so
                            // they never enter the file sub-graph.
                            processItem = new ProcessItem(
                                current.Drive,
                                driveItem,
                                new ResultBackupDriveItem(
                                    current.Drive,
                                    driveItem.DriveItem,
                                    driveItem.Action,
                                    false),
                                current.SynchronizationToken);
                            break;

                        // An unchanged file needs no transfer and is reported directly with the
                        // last argument true.
                        case Office365ChangeType.None when itemIsFile == DriveItemType.File:
                            processItem = new ProcessItem(
                                current.Drive,
                                driveItem,
                                new ResultBackupDriveItem(
                                    current.Drive,
                                    driveItem.DriveItem,
                                    driveItem.Action,
                                    true), 
                                current.SynchronizationToken);
                            break;

                        case Office365ChangeType.Move when itemIsFile == DriveItemType.File:
                            // A moved file first has its previous stored version removed; a
                            // missing LastVersion or a failed removal throws, which under Akka's
                            // default supervision fails the whole stream.
                            var removed = await _featureHelper.RemoveObjectAsync(driveItem.LastVersion ?? throw new InvalidOperationException("Missing item last version"), cloudTask.CancellationSource.Token);
                                
                            if (!removed)
                            {
                                throw new InvalidOperationException($"No item to remove with guid {driveItem.LastVersion.Guid}");
                            }

                            // A null destination sends the moved file on through the metadata and
                            // save stages of the file sub-graph.
                            processItem = new ProcessItem(current.Drive, driveItem, null, current.SynchronizationToken);
                            break;

                        // Any known action on a folder, None and Move included, is executed here;
                        // if the returned result is null, neither branch of the final graph emits
                        // the item.
                        case var action when action != Office365ChangeType.Unknown &&
                                             itemIsFile == DriveItemType.Folder:
                            processItem = new ProcessItem(
                                current.Drive,
                                driveItem,
                                await ExecuteDriveFolderActionAsync(protectedContainers, current.Drive, driveItem, cloudTask, privateChannelName),
                                current.SynchronizationToken);
                            break;

                        default:
                            // Files with other actions, Delete among them, keep a null destination
                            // and continue to the file sub-graph.
                            processItem = new ProcessItem(current.Drive, driveItem, null, current.SynchronizationToken);
                            break;
                    }

                    // Runs for every item after the switch, so it sees any removal already done
                    // for a moved file.
                    await VerifyContainersToReprocess(cloudTask, httpMessageHandler, concurrentBackupResult, protectedContainers, driveItem, privateChannelName);
                    return processItem;
                });

            var fileProcessGraph = Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // Each broadcast sends every element to both outputs and the filters downstream
                // split them, so a slow branch back-pressures the other.
                var branchFlow = builder.Add(new Broadcast<DetailsBackupDriveItem>(2));
                var stageBranchFlow = builder.Add(new Broadcast<StageBackupDriveItem>(2));
                // Three inputs: direct deletes, confirmed saves, and deletes found among staged
                // files.
                var mergeResults = builder.Add(new Merge<ResultBackupDriveItem>(3));
                // This blueprint is wired into two branches and each use materializes its own
                // stage; success is counted only when the delete result reports BackedUp.
                var deleteFilesSelridorFeatureFlow = Flow.Create<DetailsBackupDriveItem>()
                    .SelectAsync(1, async item =>
                    {
                        var result = await DeleteDriveItemAsync(item, cloudTask);
                        if (result.BackedUp)
                        {
                            _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(successfulObjects: 1));
                        }
                        return result;
                    });

                // Grouped(25) emits a shorter batch only when upstream completes, so metadata goes
                // out in batches of up to 25; SelectMany flattens each returned list back into
                // single items.
                var groupAndSend = Flow.Create<DetailsBackupDriveItem>()
                    .Grouped(25)
                    .SelectAsync(1, items => SendMetadataFiles(items.ToList(), cloudTask.CancellationSource.Token))
                    .SelectMany(detailsBackupDriveItems => detailsBackupDriveItems);

                // Saving is the only parallel step, bounded by ConcurrencySize, and SelectAsync
                // still emits results in input order.
                var parseFiles = Flow.Create<DetailsBackupDriveItem>()
                    .SelectAsync(_featureHelper.Configuration.ConcurrencySize, item => SaveFileToFileSystem(item, cloudTask, httpMessageHandler));

                // Confirmations are also batched by 25, and only backed-up results advance
                // progress, with their Size added.
                var sendConfirmFilesFlow = Flow.Create<StageBackupDriveItem>()
                    .Grouped(25)
                    .SelectAsync(1, async items =>
                    {
                        var list = await SendConfirmationSavedFiles(items.ToList(), cloudTask.CancellationSource.Token);
                        foreach (var result in list.Where(result => result.BackedUp))
                        {
                            _featureHelper.SetProgress(cloudTask, result.Size, diagnosticsCounter: new Counter(successfulObjects: 1));
                        }
                        return list;
                    })
                    .SelectMany(backupDriveItems => backupDriveItems);

                #region Flow Graph

                // Delete actions go straight to the delete stage without metadata upload or
                // saving.
                builder.From(branchFlow)
                    .Via(Flow.Create<DetailsBackupDriveItem>()
                        .Where(w => w.Action == Office365ChangeType.Delete))
                    .Via(deleteFilesSelridorFeatureFlow)
                    .To(mergeResults);

                // Unknown is filtered again here even though the outer graph never routes Unknown
                // items into this sub-graph.
                builder.From(branchFlow)
                    .Via(Flow.Create<DetailsBackupDriveItem>()
                        .Where(w => w.Action != Office365ChangeType.Unknown && w.Action != Office365ChangeType.Delete))
                    .Via(groupAndSend)
                    .Via(parseFiles)
                    .To(stageBranchFlow);

                // Every staged item, including those marked ShouldBeDeleted, is confirmed, but
                // this branch only passes on results not marked ShouldBeDeleted.
                builder.From(stageBranchFlow)
                    .Via(sendConfirmFilesFlow)
                    .Via(Flow.Create<ResultBackupDriveItem>()
                        .Where(x => !x.ShouldBeDeleted))
                    .To(mergeResults);

                // Staged items marked ShouldBeDeleted become delete requests built from the last
                // version in the returned list that is not marked Deleted.
                builder.From(stageBranchFlow)
                    .Via(Flow.Create<StageBackupDriveItem>()
                        .Where(x => x.ShouldBeDeleted)
                        .SelectAsync(1, async x =>
                        {
                            var lastVersion = (await _cloudRestService.GetProtectedObjectsByExternalIdAsync(x.ExternalSourceId, cloudTask.CancellationSource.Token)).LastOrDefault(v => !v.Deleted);

                            // With no such version there is nothing to delete, so the item is
                            // logged, counted and then dropped by the Where that checks the
                            // tuple's boolean.
                            if (lastVersion == null)
                            {
                                _featureHelper.Logger.DebugWithSource($"Couldn't find not deleted last version for external Id '{x.ExternalSourceId}', skipping.", nameof(DocumentLibraryBackupFeature), "BackupFlow");
                                _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(null, null, 1));
                            }

                            // The boolean is true when no version was found, which lets the next
                            // Where discard the item.
                            return (new DetailsBackupDriveItem(x.Drive, x.DriveItem, x.Action, null, lastVersion, null), lastVersion == null);
                        })
                        .Where(x => !x.Item2)
                        .Select(x => x.Item1))
                    .Via(deleteFilesSelridorFeatureFlow)
                    .To(mergeResults);

                #endregion

                // The sub-graph's input is the detail broadcast and its output the three-way
                // merge.
                return new FlowShape<DetailsBackupDriveItem, ResultBackupDriveItem>(branchFlow.In, mergeResults.Out);
            }));

            // Each processed item is broadcast to two filters that split on whether Destination is
            // null.
            return Flow.Create<(Drive Drive, SynchronizationToken SynchronizationToken, DriveItem DriveItem)>()
                .Via(processItemsGraph)
                .Via(Flow.FromGraph(GraphDsl.Create(builder =>
                {
                    var branchFlow = builder.Add(new Broadcast<ProcessItem>(2));
                    var mergeFlow = builder.Add(new Merge<ResultBackupDriveItem>(2));

                    // Only files with a known action and no prepared result reach the file
                    // sub-graph, so folders with a null destination are dropped here.
                    builder.From(branchFlow)
                        .Via(Flow.Create<ProcessItem>()
                            .Where(w => w.Destination == null))
                        .Via(Flow.Create<ProcessItem>()
                            .Where(w => w.Source.DriveItem.IsDriveFile() && w.Source.Action != Office365ChangeType.Unknown)
                            .Select(s => s.Source))
                        .Via(fileProcessGraph)
                        .To(mergeFlow); // merging results back

                    // Prepared results skip the file stages and are emitted as they are.
                    builder.From(branchFlow)
                        .Via(Flow.Create<ProcessItem>()
                            .Where(w => w.Destination != null)
                            .Select(s => s.Destination))
                        .To(mergeFlow); // merging results back

                    return new FlowShape<ProcessItem, ResultBackupDriveItem>(branchFlow.In, mergeFlow.Out);
                })));
        }
    }
}
