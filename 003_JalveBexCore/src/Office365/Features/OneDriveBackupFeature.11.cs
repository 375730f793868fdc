using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using Microsoft.Graph;
using Serilog;
using Office365ChangeType = JalveBex.Core.Office365.Enums.Office365ChangeType;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// The feature performs a backup of OneDrive.
    /// </summary>
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        /// <summary>
        /// Sends the metadata of a batch of changed items and collects the server responses.
        /// </summary>
        /// <param name="current">
        /// The batch of changed items.
        /// </param>
        /// <param name="toDuplicateResponse">
        /// Converts an older copy of an item into a response that is passed downstream.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token.
        /// </param>
        /// <returns>
        /// The responses for the items of the batch.
        /// </returns>
        private async Task<List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>> SendMetadataFiles(
            IEnumerable<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)> current,
            Func<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)> toDuplicateResponse,
            CancellationToken cancellationToken)
        {
            // Materialized once so the grouping and the catch block both work on the same list,
            // without enumerating the source again.
            var entities = current.ToList();

            try
            {
                var groups = entities
                    .GroupBy(i => i.Item1.Id)
                    .Select(g =>
                    {
                        // Newest first, so ordered[0] is the entry that is sent. Every group has
                        // at least one element, so the index is always valid. A single entry gives
                        // an empty duplicate array. Entries with equal timestamps keep their input
                        // order, because OrderByDescending is stable.
                        var ordered = g.OrderByDescending(c => c.Item1.LastModifiedDateTime).ToArray();
                        return new ItemWithDuplicates<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), (DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)[]>(ordered[0], ordered[1..]);
                    })
                    .ToList();

                // pass duplicate file data downstream
                var responses = groups.SelectMany(d => d.Duplicates).Select(toDuplicateResponse).ToList();

                // Only the newest entry of every item is sent to the server.
                entities = groups.Select(c => c.Item).ToList();
                // The grouping makes Ids unique here; ToDictionary would throw on a repeated key.
                var entitiesDictionary = entities.ToDictionary(k => k.Item1.Id);

                // This query is lazy. CreateMeatadataRequest runs while the service enumerates it,
                // so any exception it throws still lands in this try block.
                var fileMetadataRequests = entities.Select(item => CreateMeatadataRequest(item.Item1, item.Item4?.Guid, item.Item3?.LastVersion?.QuickXorHash));

                await foreach (var fileMetadataResponse in _selridorRestService.SendMetadataFilesAsync(fileMetadataRequests, cancellationToken))
                {
                    // An ExternalSourceId that was not in the request throws KeyNotFoundException,
                    // which ends up in the general catch below.
                    var details = entitiesDictionary[fileMetadataResponse.ExternalSourceId];

                    // pass the response data object downstream
                    responses.Add((details.Item1, details.Item2, details.Item3, fileMetadataResponse, false));
                }

                return responses;
            }
            catch (ServerException)
            {
                // Server and cancellation errors propagate unchanged and skip the per-item failure
                // marking.
                throw;
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (ex is NullReferenceException)
                {
                    Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", nameof(OneDriveBackupFeature), nameof(SendMetadataFiles), current);
                }
                else
                {
                    Logger.ErrorWithSource(ex, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(SendMetadataFiles));
                }

                var failedResponses = new List<(DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>();

                // Before reassignment, this holds the whole batch including older copies. After
                // it, only the newest entry per item. Responses collected so far are not returned.
                foreach (var entity in entities)
                {
                    ErrorHandler.SetError(entity.Item1.Id, new CannotCreateMetadataException(ex));
                    // A response with IsValid false and flag false marks the item as failed, in
                    // the same shape as a normal response.
                    failedResponses.Add((entity.Item1, entity.Item2, entity.Item3, new FileMetadataResponse { IsValid = false }, false));
                }

                return failedResponses;
            }
        }
    }
}
