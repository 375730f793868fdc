/*
 * Backs up a mailbox's Exchange contacts by turning each Graph contact into a file-metadata record
 * sent to the Selridor REST service. GetContainerElementsAsync loads the first contact page into
 * the shared _items field and yields every contact across all pages as an Added change.
 * ProcessContainersAsync walks _items and its following pages, sending each contact singly through
 * ProcessItemsAsync to SendMetadataFiles. SendMetadataFiles removes duplicate contact ids, sends
 * the requests, and matches the responses back to contacts. It records failures per contact rather
 * than throwing, except for server and cancellation exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.Office365.Constants;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.GraphSdk;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using ProtectorDataModel;
using SelridorTaskCanceledException = JalveBex.Core.Infrastructure.Exceptions.SelridorTaskCanceledException;
using ServerException = JalveBex.Core.Infrastructure.Exceptions.ServerException;

namespace JalveBex.Core.Office365.Features
{
    public partial class ExchangeContactsBackupFeature :
        BackupFeatureBase<Microsoft.Graph.ContactFolder, Microsoft.Graph.Contact>
    {
        /// <summary>
        /// Reads the shared _items field, so GetContainerElementsAsync must have assigned it before
        /// this runs.
        /// </summary>
        protected override async Task<List<(Microsoft.Graph.Contact, bool, bool, Exception)>>
            ProcessContainersAsync(
                ProtectedObjectDetails container,
                OfficeTaskDetails task)
        {
            var result =
                new List<(Microsoft.Graph.Contact item, bool flagAsDeleted, bool itemAdded, Exception exception)>();

            do
            {
                foreach (var items in _items)
                {
                    result.AddRange(
                        await ProcessItemsAsync(items, container, task));
                }
            }
            // Paging stops when there is no next page or the next page request returns null.
            while (_items.NextPageRequest != null &&
                   (_items = await _items.NextPageRequest.GetAsync()) != null);

            return result;
        }

        private async Task<List<(Microsoft.Graph.Contact item, bool flagAsDeleted, bool itemAdded, Exception exception)>>
            ProcessItemsAsync(
                Microsoft.Graph.Contact items,
                ProtectedObjectDetails container,
                OfficeTaskDetails task)
        {
            // Wraps the single contact in a one-element sequence as an Added change, then marks
            // every result as not deleted and without an exception.
            return (await SendMetadataFiles(container, task, (items, Office365ChangeType.Added, FileNameConstants.ContactFileExtension).Yield()))
                .Select(i => (i.item, false, i.itemAdded, (Exception)null))
                .ToList();
        }

        protected override async IAsyncEnumerable<(Microsoft.Graph.Contact, Office365ChangeType, string)>
            GetContainerElementsAsync(
                Microsoft.Graph.ILRMProtectedSite owner,
                ProtectedObjectDetails container,
                OfficeTaskDetails task,
                bool fullScan = false)
        {
            // True only for a delta run over a container protected for the first time.
            var onlyUpdateItems = container.IsFirstTimeProtectedContainer && task.IsDeltaRun;

            _items = await GetContactsAsync(owner, container, onlyUpdateItems);

            // Covers both a null result and an empty first page, logging and yielding nothing.
            if (_items?.Any() != true)
            {
                Logger.Debug("Container '{container}' contains no item.", container.Name);

                yield break;
            }

            do
            {
                foreach (var item in _items)
                {
                    yield return (item, Office365ChangeType.Added, FileNameConstants.ContactFileExtension);
                }
            }
            while (_items.NextPageRequest != null &&
                   (_items = await _items.NextPageRequest.GetAsync()) != null);
        }

        /// <summary>
        /// Returns one entry per input item: duplicates rejected before sending, then one entry per
        /// service response.
        /// </summary>
        private async Task<List<(Microsoft.Graph.Contact item, Office365ChangeType changeType, string fileExtension, FileMetadataResponse response, bool itemAdded)>>
            SendMetadataFiles(
                ProtectedObjectDetails container,
                OfficeTaskDetails task,
                IEnumerable<(Microsoft.Graph.Contact, Office365ChangeType, string)> changedItems,
                CancellationToken cancellationToken = default)
        {
            var syncedItems =
                changedItems.ToList();

            try
            {
                var syncedGroups =
                    syncedItems
                        .GroupBy(i => i.Item1.Id)
                        .Select(g =>
                            {
                                // Puts the most recently modified copy first; with nullable
                                // timestamps, copies without a LastModifiedDateTime sort last in
                                // descending order. For three copies modified at t1 < t2 < t3, the
                                // t3 copy is kept and the other two become Duplicates.
                                var ordered = g.OrderByDescending(c => c.Item1.LastModifiedDateTime).ToArray();

                                return (Item: ordered.First(), Duplicates: ordered[1..]);
                            })
                        .ToList();

                var duplicateItems =
                    syncedGroups
                        .SelectMany(i => i.Duplicates);

                // Each discarded duplicate is reported as an invalid response with itemAdded
                // false, without being sent.
                var failedResponseItems =
                    duplicateItems
                        .Select(i => (i.Item1, i.Item2, i.Item3, new FileMetadataResponse {IsValid = false}, false))
                        .ToList();

                // After deduplication every id is unique, so the ToDictionary call below cannot
                // hit a duplicate key.
                syncedItems =
                    syncedGroups
                        .Select(i => i.Item)
                        .ToList();

                Dictionary<string,
                    (Microsoft.Graph.Contact item, Office365ChangeType changeType, string fileExtension)> changedItemsDict =
                        syncedItems.ToDictionary(k => k.Item1.Id);

                // Built lazily; the requests are only created when the REST service enumerates
                // them.
                var fileMetadataRequest =
                    syncedItems.Select(i => new FileMetadataRequest
                    {
                        ExternalParentId = container.ExternalId,
                        Name = $"{i.Item1.CreatedDateTime.GetValueOrDefault():s}_{i.Item1.DisplayName ?? i.Item1.Id}",
                        ExternalSourceId = i.Item1.Id,
                        Type = FileType.Data,
                        SharepointTransactionType = (Rest.Enums.TransactionType)task.ChangeType,
                        OperationType = task.SubscriptionOperation,
                        Size = 1,
                        CreatedBy = task.Owner.DisplayName,
                        LastModifiedBy = task.Owner.DisplayName,
                        UploadedBy = task.Owner.DisplayName,
                        Created = i.Item1.CreatedDateTime ?? DateTimeOffset.UtcNow,
                        LastModified = i.Item1.LastModifiedDateTime ?? i.Item1.CreatedDateTime ?? DateTimeOffset.UtcNow,
                        Hash = string.Empty
                    });

                var successItems =
                    new List<(Microsoft.Graph.Contact item, Office365ChangeType changeType, string fileExtension, FileMetadataResponse response, bool itemAdded)>();

                await foreach (var sendMetadataFile in _selridorRestService.SendMetadataFilesAsync(fileMetadataRequest, cancellationToken))
                {
                    // Responses are matched back to their contacts through the ExternalSourceId,
                    // which was set to the contact id.
                    var item = changedItemsDict[sendMetadataFile.ExternalSourceId];

                    successItems.Add((item.item, item.changeType, item.fileExtension, sendMetadataFile, sendMetadataFile.IsValid));
                }

                // Rejected duplicates come first, followed by the responses in the order the
                // service streamed them.
                return failedResponseItems.Concat(successItems).ToList();
            }
            catch (Exception e)
            {
                // These two exception types propagate to the caller, so server errors and
                // cancellation abort the run.
                if (e is ServerException or SelridorTaskCanceledException)
                {
                    throw;
                }

                switch (e)
                {
                    case NullReferenceException:
                        // Only NullReferenceException logs the whole input payload.
                        Logger.ErrorWithSource(e, "has thrown an exception for object: {@fileMetadata}", nameof(ExchangeContactsBackupFeature), nameof(SendMetadataFiles), new object[] {changedItems});

                        break;
                    default:
                        Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeContactsBackupFeature), nameof(SendMetadataFiles));

                        break;
                }

                var failedItems =
                    new List<(Microsoft.Graph.Contact item, Office365ChangeType changeType, string fileExtension, FileMetadataResponse response, bool itemAdded)>();

                // If the exception was thrown after deduplication, this covers only the kept
                // items; any responses already collected are discarded, and every item gets an
                // error and an invalid response.
                foreach (var (item, changeType, fileExtension) in syncedItems)
                {
                    ErrorHandler.SetError(item.Id, new CannotCreateMetadataException(e));

                    failedItems.Add((item, changeType, fileExtension, new FileMetadataResponse { IsValid = false }, false));
                }

                return failedItems;
            }
        }
    }
}
