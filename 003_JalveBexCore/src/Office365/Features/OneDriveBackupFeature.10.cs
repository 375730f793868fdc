/*
 * Decides a change action for each OneDrive folder by comparing it with the plan's stored
 * containers, then sends item metadata through the Selridor REST client.
 * DecorateDriveFolderWithAction yields tuples of folder, action, matched container and parent
 * container. The two send methods take those tuples and return tuples carrying the metadata
 * response and a skipped flag. Both track parent paths in a dictionary. The fast variant sends one
 * batch and marks each later item with an already-seen parent path as skipped. The safe variant
 * flushes the pending batch whenever a parent path repeats, so every item is sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Functional;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enums;
using JalveBex.Core.Office365.Components;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Helpers;
using Microsoft.Graph;
using Serilog;
using File = Microsoft.Graph.File;
using System.Net.Http;

namespace JalveBex.Core.Office365.Features
{
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        /// <summary>
        /// Stored containers are loaded once per call. The parent is matched by the folder's parent
        /// reference id, and the folder itself by its own id. If this fails for one folder, it is
        /// logged and marked Unknown, and the loop goes on.
        /// </summary>
        private async Task<List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>> DecorateDriveFolderWithAction(
            ImmutableQueue<DriveItem> work, OfficeTaskDetails task)
        {
            var result = new List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>();
            var (workingContainers, existingContainers) =
                await DataHelper.GetExistingContainers(task.ProtectedObject.InternalPlanId)
                    .ConfigureAwait(false);
            foreach (var folder in work)
            {
                try
                {
                    // Deleted containers are never chosen as parent.
                    var parent = workingContainers.FirstOrDefault(
                        container => container.ExternalSourceId == folder.ParentReference.Id && !container.Deleted);

                    // A forced full backup skips all comparison: every folder becomes Add with no
                    // matched container.
                    if (task.Options.ForceFullBackup)
                    {
                        result.Add((folder, Office365ChangeType.Add, null, parent));
                        continue;
                    }

                    // If more than one non-deleted container shares the folder id, SingleOrDefault
                    // throws. The catch below then marks the folder Unknown.
                    var container = workingContainers.Where(c => c.ExternalSourceId == folder.Id)
                        .ToImmutableList().SingleOrDefault(v => !v.Deleted);

                    var action = Office365ChangeType.None;
                    if (IsDeleted(folder))
                    {
                        // Records the stored path of the deleted folder. With no matched
                        // container, both parts are null and concatenate to "/".
                        folder.AdditionalData ??= new Dictionary<string, object>();
                        folder.AdditionalData["PathObjectDeleted"] = container?.Path + @"/" + container?.Name;
                        // A deleted folder with no stored container needs no action. One with a
                        // container becomes Delete unless it already counts as synchronized.
                        if (IsExists(container))
                            if (IsSynchronized(folder, container, parent))
                                action = Office365ChangeType.None;
                            else
                                action = Office365ChangeType.Delete;
                        else
                            action = Office365ChangeType.None;
                    }
                    else
                    {
                        // Without a live parent container the folder cannot be placed, so it is
                        // marked Unknown instead of getting an action.
                        if (parent == null)
                        {
                            Logger.Error("Parent '{id}' not exists", folder.ParentReference.Id);

                            result.Add((folder, Office365ChangeType.Unknown, container, parent));
                            continue;
                        }

                        // Fallback match by name under the same parent. This lookup does not
                        // filter out deleted containers, so a removed one can be found here and
                        // turned into Undelete.
                        if (!IsExists(container))
                            container = workingContainers.FirstOrDefault(
                                c => c.Name == folder.Name && c.Parent.Guid == parent.Guid);
                        if (IsExists(container))
                        {
                            // Checks run in this order, and the first match wins. If none matches,
                            // the action stays None.
                            if (IsSynchronized(folder, container, parent))
                                action = Office365ChangeType.None;
                            else if (IsRemoved(container))
                                action = Office365ChangeType.Undelete;
                            else if (IsMoved(folder, container, parent))
                                action = Office365ChangeType.Move;
                            else if (IsRenamed(folder, container, parent))
                                action = Office365ChangeType.Rename;
                        }
                        else
                            action = Office365ChangeType.Add;
                    }

                    result.Add((folder, action, container, parent));
                }
                catch (Exception exception)
                {
                    Logger.ErrorWithSource(exception, h: "OneDriveBackupFeature", m: nameof(DecorateDriveFolderWithAction));

                    // The error is recorded against the folder id before the Unknown entry is
                    // added.
                    ErrorHandler.SetError(folder.Id, exception);
                    result.Add((folder, Office365ChangeType.Unknown, null, null));
                }
            }

            return result;
        }

        /// <summary>
        /// The first item seen for each parent path is sent. Later items sharing that path are not
        /// sent, and the server call is made once.
        /// </summary>
        private async Task<List<(DriveItem,
                Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>>
            SendOneDriveItemMetadataFastAsync(
                IEnumerable<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)> current,
                CancellationToken cancellationToken)
        {
            var processed = new List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>();
            var skipped = new List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>();
            var dupSet = new Dictionary<string, (DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>();
            current.ForEachAction(i =>
            {
                // Example: parent paths A, B, A. The first A and B are processed, and the second A
                // is skipped.
                if (dupSet.ContainsKey(i.Item1.ParentReference.Path))
                    skipped.Add(i);
                else
                {
                    processed.Add(i);
                    dupSet.Add(i.Item1.ParentReference.Path, i);
                }
            });
            // All processed items go in a single request using the plan, run and protected object
            // ids from the current task.
            var result =
                await SelridorRestClient.PutPartPlanItemMetadataAsync(processed.Select(i => ItemToMetadata(i)),
                        Task.TaskDetails.ProtectedObject.ExternalProtectedObjectId, Task.Options.PlanUuid,
                        Task.Options.RunUuid, Light, cancellationToken)
                    .ConfigureAwait(false);
            // Sent results come first and skipped items last, so output order can differ from
            // input order.
            return processed.Select(ConvertMetadataResponseToDriveItem(result))
                .Concat(
                    skipped.Select(FromTupleOfCurrentToTupleOfOriginal))
                .ToList();
        }

        /// <summary>
        /// Every item is sent. A batch never holds two items with the same parent path, and a
        /// repeated path forces the pending batch to be sent first.
        /// </summary>
        private async Task<List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>>
            SendOneDriveItemMetadataSafeAsync(
                IEnumerable<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)> current,
                CancellationToken cancellationToken)
        {
            var processed = new List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>();
            var result = new List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>();
            var dupSet = new Dictionary<string, (DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>();

            async Task ProcessBatchAsync()
            {
                // Takes a snapshot before clearing, so responses are converted against exactly the
                // items that were sent.
                var sent = processed.ToList();
                var batch = sent.Select(i => ItemToMetadata(i));
                processed.Clear();
                dupSet.Clear();
                result.AddRange((await SelridorRestClient.PutPartPlanItemMetadataAsync(batch,
                            Task.TaskDetails.ProtectedObject.ExternalProtectedObjectId, Task.Options.PlanUuid,
                            Task.Options.RunUuid,
                            Light, cancellationToken)
                        .ConfigureAwait(false))
                    .Select(ConvertMetadataResponseToDriveItem(sent)));
            }

            // Example: parent paths A, B, A. Items A and B are sent when the second A arrives,
            // then that A alone is sent at the end, making two requests.
            foreach (var i in current)
                if (dupSet.TryGetValue(i.Item1.ParentReference.Path, out var dup))
                {
                    await ProcessBatchAsync().ConfigureAwait(false);
                    processed.Add(i);
                    dupSet.Add(i.Item1.ParentReference.Path, i);
                }
                else
                {
                    processed.Add(i);
                    dupSet.Add(i.Item1.ParentReference.Path, i);
                }

            // Sends whatever is still pending. This also runs when nothing is pending, such as on
            // empty input, and then sends an empty batch.
            await ProcessBatchAsync().ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Turns a skipped tuple into the result shape: no metadata response, and the flag set to
        /// true to mark it as skipped.
        /// </summary>
        private (DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)
            FromTupleOfCurrentToTupleOfOriginal(
                (DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails) i)
        {
            Logger.Warning("Skip send metadata for duplicate {item}", i.Item1.Id);
            return (i.Item1, i.Item2, i.Item3, null, true);
        }
    }
}
