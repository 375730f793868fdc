/*
 * Supplies the Akka.Streams stages of the OneDrive backup pipeline. Containers are listed one at a
 * time, producing (container, item) pairs for files only. Every pair is tagged as an Update and
 * sent through the upload stage. Upload results are reduced to a flag that decides whether
 * container deletion completion is skipped. Cloud items are matched to their synchronized parent
 * container, and drive files missing a QuickXorHash are refetched in batches. A failure while
 * listing a container is logged and recorded against its source id, and that container yields no
 * items instead of failing the stream.
 */
using System.Collections.Concurrent;
using System.Net;
using Akka;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;

// ReSharper disable InconsistentNaming

namespace JalveBex.Core.Office365.Features.OneDrive;

public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
{
    protected override Flow<ProtectedObjectDetails, (ProtectedObjectDetails container, DriveItem driveItem), NotUsed>
        GetItemsFlow(ICloudTask task, User sourceAccount)
    {
        // Processing flow
        return Flow.Create<ProtectedObjectDetails>()
            .SelectAsync(1, async container =>
            {
                try
                {
                    // The Values of this result are emitted ahead of the freshly listed children,
                    // so both reach the upload stage paired with the same container.
                    var unprotectedItemsForContainer = FilterUnprotectedItemsToBackup(sourceAccount, container);

                    var containerItems = await _driveItemProvider.GetChildrenListAsync(sourceAccount.Id, container.ExternalSourceId,
                        task.CancellationSource.Token);

                    // This is reached only after listing succeeds, so a container whose listing
                    // throws is never marked read.
                    _containersInformation.SetRead(container);
                    // After flattening, only items carrying a File facet pass on, so folders and
                    // other non-file children are dropped here.
                    return unprotectedItemsForContainer.Values
                        .Concat(containerItems)
                        // Combine to a stream item
                        .Select(s => (container, s)).ToList();
                }
                catch (Exception exception)
                {
                    Logger.ErrorWithSource(exception, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(GetItemsFlow));
                    ErrorHandler.SetError(container.ExternalSourceId, exception);
                    // An empty list lets SelectMany emit nothing for this container while the
                    // stream keeps processing the next one.
                    return new List<(ProtectedObjectDetails container, DriveItem driveItem)>();
                }
            })
            .SelectMany(a => a)
            .Where(current => current.Item2.File != null);
    }

    protected override Flow<(ProtectedObjectDetails containerDetails, DriveItem source), (ProtectedObjectDetails container, DriveItem driveItem, Office365ChangeType changeType, bool contentIsUploaded,
        bool metadataIsUploaded, Exception exception), NotUsed> BackupItemsFlow(ICloudTask task, User sourceAccount)
    {
        // Each item is forced to Update with a null previous container. The final Select keeps
        // only the first six elements of each upload result.
        return Flow.Create<(ProtectedObjectDetails container, DriveItem driveItem)>()
            .Select(s => (s.container, s.driveItem, Office365ChangeType.Update, previousContainer: (ProtectedObjectDetails)null))
            // Upload with Office 365 process
            .Via(UploadFilesToBackup(task, sourceAccount))
            .Select(s => (s.Item1, s.Item2, s.Item3, s.Item4, s.Item5, s.Item6));
    }

    protected override Flow<(ProtectedObjectDetails container, DriveItem driveItem, Office365ChangeType changeType,
        bool contentIsUploaded,
        bool metadataIsUploaded, Exception exception), (ProtectedObjectDetails container, DriveItem driveItem, Office365ChangeType changeType,
        bool contentIsUploaded, bool skipContainerDeleteCompletion), NotUsed> ExceptionFlow()
    {
        return Flow.Create<(ProtectedObjectDetails container, DriveItem driveItem, Office365ChangeType changeType,
                bool contentIsUploaded, bool metadataIsUploaded, Exception exception)>()
            .Select(current =>
            {
                var (container, driveItem, changeType, contentIsUploaded, metadataIsUploaded, exception) = current;
                // The flag starts from metadataIsUploaded and is forced to true for a 404
                // ServiceException. For example, metadata not uploaded plus a NotFound error gives
                // true, while any other exception keeps false. The exception and metadata flag are
                // dropped from the output.
                var skipContainerDeleteCompletion = metadataIsUploaded;

                switch (exception)
                {
                    case ServiceException { StatusCode: HttpStatusCode.NotFound }:
                        skipContainerDeleteCompletion = true;
                        break;
                }

                return (container, driveItem, changeType, contentIsUploaded, skipContainerDeleteCompletion);
            });
    }

    protected override Flow<DriveItem, (ProtectedObjectDetails container, DriveItem driveItem), NotUsed> ConnectCloudItemToContainerFlow(string userId, List<ProtectedObjectDetails> synchronizedContainers)
    {
        return Flow.Create<DriveItem>()
            .Select(current =>
            {
                // A container matches on either its current or new external id. SingleOrDefault
                // throws if two containers match.
                var parentContainer = synchronizedContainers.SingleOrDefault(w => current.ParentReference.Id == w.ExternalSourceId || current.ParentReference.Id == w.NewExternalSourceId);

                if (parentContainer == null)
                {
                    var exception = new InvalidOperationException($"Can't find parent for object Id: '{current.Id}'");
                    Logger.ErrorWithSource(exception, "{@Object}", nameof(OneDriveBackupFeature), nameof(ConnectCloudItemToContainerFlow), current);

                    // Throwing inside Select fails the stream under the default supervision
                    // strategy, rather than skipping the item.
                    throw exception;
                }

                return (parentContainer, current);
            });
    }

    /// <summary>
    /// Gets the missing hash.
    /// </summary>
    /// <returns>DriveItem.</returns>
    private Flow<DriveItem, DriveItem, NotUsed> GetMissingHashFlow(string userId)
    {
        // A batch is emitted at 25 items or after 5 seconds, whichever comes first, and batches
        // are processed one at a time.
        return Flow.Create<DriveItem>()
            .GroupedWithin(25, TimeSpan.FromSeconds(5))
            .SelectAsync(1, async items =>
            {
                var itemsToProcess = items.ToList();
                var results = new List<DriveItem>();
                // The Where has a side effect: items that are removed, are not drive files, or
                // already have a hash go straight to results. For example, a batch of 25 with 3
                // hashless files adds 22 to results and refetches 3.
                itemsToProcess = itemsToProcess.Where(i =>
                {
                    if (!i.IsRemoved() && i.IsDriveFile() && string.IsNullOrEmpty(i.File?.Hashes?.QuickXorHash))
                        return true;

                    results.Add(i);
                    return false;
                }).ToList();

                var mapping = itemsToProcess.Select(s => s.Id).ToList();

                var reprocessedItems = await _driveItemProvider.GetEntitiesBatchAsync(userId, mapping);

                // A null cloudEntity marks a failed refetch; raw holds that item's id.
                foreach (var reprocessedItem in reprocessedItems)
                    // Don't override items where we encountered a ServiceException (missing or forbidden)
                    if (reprocessedItem.cloudEntity != null)
                    {
                        results.Add(reprocessedItem.cloudEntity);
                    }
                    else
                    {
                        // Single throws if the id is absent from the batch or appears twice in it.
                        var rawItem = itemsToProcess.Single(s => s.Id == reprocessedItem.raw);
                        results.Add(rawItem);
                    }

                // Order is not preserved: pass-through items come first, followed by refetched
                // ones.
                return results;
            })
            .SelectMany(a => a);
    }
}
