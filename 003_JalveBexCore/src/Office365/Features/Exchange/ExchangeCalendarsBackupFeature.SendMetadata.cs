/*
 * Sends file-metadata requests for a batch of calendar events to the cloud REST service, after
 * collapsing entries that share an event Id to the most recently modified one. The older copies go
 * through SkipDuplicateMetadata, and the service responses are matched back to their events by
 * ExternalSourceId. Any exception that TaskStateHandler does not mark as interrupting turns the
 * current batch into failed results that share one CannotCreateMetadataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Base;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed partial class ExchangeCalendarsBackupFeature
    : BackupFeatureAkkaBase<Calendar, Event>, IBackupTask
{
    private async Task<List<(ProtectedObjectDetails degreeOfParallelismObject, Event backupObject, Office365ChangeType changeType, string lastToken, FileMetadataResponse fileMetadata, bool hasMetadataDuplicates, Exception exception)>> SendMetadataFiles(
        IEnumerable<(ProtectedObjectDetails degreeOfParallelismObject, Event backupObject, Office365ChangeType changeType, string lastToken)> current,
        System.Collections.Concurrent.ConcurrentDictionary<string, Event> masterEvents, CancellationToken cancellationToken)
    {
        // Materialized so the catch block can walk it; after the reassignment below, a failure
        // reports only the kept items, and any skipped duplicates already in result are dropped.
        var items = current.ToList();
        try
        {
            // keep the most recently modified version of each event, the rest are duplicates
            var groupedItems = items
                .GroupBy(i => i.backupObject.Id)
                .Select(g =>
                {
                    // For one Id modified at 10:00, 12:00 and 11:00, the 12:00 entry is kept and
                    // the other two become duplicates.
                    var ordered = g.OrderByDescending(c => c.backupObject.LastModifiedDateTime).ToArray();
                    return new ItemWithDuplicates<(ProtectedObjectDetails, Event, Office365ChangeType, string), (ProtectedObjectDetails, Event, Office365ChangeType, string)[]>(ordered[0], ordered[1..]);
                })
                .ToList();

            var result = groupedItems
                .SelectMany(d => d.Duplicates)
                .Select(SkipDuplicateMetadata)
                .ToList();

            items = groupedItems.Select(c => c.Item).ToList();
            // Grouping by Id makes the keys unique, so ToDictionary cannot hit a repeated key
            // here.
            var itemsById = items.ToDictionary(k => k.backupObject.Id);

            var requests = items.Select(item => CreateMetadataRequest(item, masterEvents)).ToList();
            // Distinct relies on the request type's equality; a repeat is only logged, and just
            // one copy is sent.
            var distinctRequests = requests.Distinct().ToList();
            if (distinctRequests.Count < requests.Count)
            {
                SerilogExtensions.WarningWithSource(Logger, "There is a duplicate item in the list {@list}", nameof(ExchangeCalendarsBackupFeature), nameof(SendMetadataFiles), requests);
            }

            await foreach (var fileMetadata in _cloudRestService.SendMetadataFilesAsync(distinctRequests, cancellationToken))
            {
                // If the service returns an ExternalSourceId outside this batch, the indexer
                // throws and the catch block marks the whole batch as failed.
                var item = itemsById[fileMetadata.ExternalSourceId];
                result.Add((item.degreeOfParallelismObject, item.backupObject, item.changeType, item.lastToken, fileMetadata, false, null));
            }

            return result;
        }
        catch (Exception ex)
        {
            // A bare throw passes interrupting exceptions on with their original stack trace.
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
                throw;
            }

            if (ex is NullReferenceException)
            {
                // Only for a NullReferenceException is the whole input batch written to the log,
                // to help find the missing value.
                SerilogExtensions.ErrorWithSource(Logger, ex, "has thrown an exception for object: {@fileMetadata}", nameof(ExchangeCalendarsBackupFeature), nameof(SendMetadataFiles), current);
            }
            else
            {
                SerilogExtensions.ErrorWithSource(Logger, ex, "has thrown an exception", nameof(ExchangeCalendarsBackupFeature), nameof(SendMetadataFiles));
            }

            var error = new CannotCreateMetadataException(ex);
            var failedItems = new List<(ProtectedObjectDetails degreeOfParallelismObject, Event backupObject, Office365ChangeType changeType, string lastToken, FileMetadataResponse fileMetadata, bool hasMetadataDuplicates, Exception exception)>();
            foreach (var item in items)
            {
                // The error is recorded under each event Id, and the placeholder response is
                // marked invalid with empty object GUIDs.
                ErrorHandler.SetError(item.backupObject.Id, error);
                failedItems.Add((item.degreeOfParallelismObject, item.backupObject, item.changeType, item.lastToken,
                    new FileMetadataResponse
                    {
                        IsValid = false,
                        ExternalSourceId = item.backupObject.Id,
                        ProtectedObjectGuid = string.Empty,
                        ProtectedObjectVersionGuid = string.Empty
                    },
                    false, error));
            }

            return failedItems;
        }
    }
}
