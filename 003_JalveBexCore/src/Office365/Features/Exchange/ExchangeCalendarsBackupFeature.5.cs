/*
 * Sends one metadata request per calendar event to the cloud service and pairs each reply with the
 * event it belongs to. The events are first grouped by event Id so that only the most recently
 * modified copy is sent. Every other copy gets an invalid placeholder response. The replies are
 * streamed back and matched to their events through a dictionary keyed by event Id. If anything
 * fails and the task should not be interrupted, every pending event is marked with a metadata
 * error and given an invalid response.
 */
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<Calendar, Event>, IBackupTask
{
    private async Task<List<(ProtectedObjectDetails, Microsoft.Graph.Event, Office365ChangeType, string, FileMetadataResponse, bool, Exception)>> SendMetadataFiles(IEnumerable<(ProtectedObjectDetails ProtectedObject, Microsoft.Graph.Event OriginalObject, Office365ChangeType ChangeType, string ChangeKey)> current, CancellationToken cancellationToken)
    {
        var metadataFilesContainingTuples = current
            .ToList();

        try
        {
            // Grouping by event Id makes the Ids unique, which the ToDictionary call below relies
            // on. For example, three copies of one event, modified at 10:00, 12:00 and with no
            // date, give Item = the 12:00 copy, because a null date sorts last in descending
            // order. The other two copies become Duplicates.
            var groupedMetadataFiles = metadataFilesContainingTuples.GroupBy(a => a.OriginalObject.Id)
                .Select(g =>
                {
                    var ordered = g
                        .OrderByDescending(c => c.OriginalObject.LastModifiedDateTime)
                        .ToArray();
                    return new
                    {
                        Item = ordered[0],
                        Duplicates = ordered[1..]
                    };
                })
                .ToList();

            // Duplicates are never sent. Each one gets an invalid response with empty GUIDs, and
            // the service replies are appended after them in this same list.
            var responsesWithProtectedObjectsAndParents = groupedMetadataFiles
                .SelectMany(d => d.Duplicates)
                .Select(a => (
                    ProtectedObjectDetails: a.ProtectedObject
                    , OriginalObject: a.OriginalObject
                    , ChangeType: a.ChangeType
                    , ChangeKey: a.ChangeKey
                    , FileMetadataResponse: new FileMetadataResponse()
                    {
                        IsValid = false,
                        ExternalSourceId = a.OriginalObject.Id,
                        ProtectedObjectGuid = string.Empty,
                        ProtectedObjectVersionGuid = string.Empty
                    }
                    , Successful: false
                    , Exception: (Exception)null))
                .ToList();

            // From here on, this variable holds only the kept item per Id. The catch block
            // iterates over whatever the variable holds at the time of the failure.
            metadataFilesContainingTuples = groupedMetadataFiles
                .Select(c => c.Item)
                .ToList();

            var protectedObjectsAndParentsToDictionary = metadataFilesContainingTuples
                .ToDictionary(k => ((Microsoft.Graph.Event)k.OriginalObject).Id);

            // A missing LastModifiedDateTime falls back to the current UTC time. Every request
            // shares the container's name as its relative path and the global retention setting.
            var metadataFilesToSend = metadataFilesContainingTuples.Select(c => new FileMetadataRequest()
            {
                ExternalSourceId = ((Microsoft.Graph.Event)c.OriginalObject).Id,
                OriginTimestamp = c.OriginalObject.LastModifiedDateTime ?? DateTimeOffset.UtcNow,

                Name = c.ProtectedObject.ProtectedObjectName,
                InternalRetention = backupData.GlobalOptions.Retention.ToString(),
                RelativePath = container.ProtectedObjectName,
            }).ToList();

            // Distinct uses the request type's own equality. A shorter result only triggers a
            // warning and does not stop the send.
            var updatedDuplicatesRemovedMetadataFilesToSend = metadataFilesToSend.Distinct().ToList();
            if (updatedDuplicatesRemovedMetadataFilesToSend.Count < metadataFilesToSend.Count)
                Logger.WarningWithSource("There is a duplicate item in the list {@list}", nameof(ExchangeCalendarsBackupFeature), nameof(SendMetadataFiles), metadataFilesToSend);

            await foreach (FileMetadataResponse response in _cloudRestService.SendMetadataFilesAsync(updatedDuplicatesRemovedMetadataFilesToSend, cancellationToken))
            {
                // Each response is matched back through its ExternalSourceId. An Id that is not in
                // the dictionary throws KeyNotFoundException, which the catch block handles.
                var responsesWithProtectedObjectsAndParent = protectedObjectsAndParentsToDictionary[response.ExternalSourceId];

                responsesWithProtectedObjectsAndParents.Add((responsesWithProtectedObjectsAndParent.ProtectedObject, responsesWithProtectedObjectsAndParent.OriginalObject, responsesWithProtectedObjectsAndParent.ChangeType, responsesWithProtectedObjectsAndParent.ChangeKey, response, false, null));
            }

            return responsesWithProtectedObjectsAndParents;
        }
        catch (Exception ex)
        {
            // Errors that should interrupt the task are rethrown unchanged. A
            // NullReferenceException is logged together with the full input, and any other error
            // is logged without it.
            if (TaskStateHandler.ShouldInterruptTask(ex))
                throw;
            else if (ex is NullReferenceException)
                Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", nameof(ExchangeCalendarsBackupFeature), nameof(SendMetadataFiles), current);
            else
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeCalendarsBackupFeature), nameof(SendMetadataFiles));

            CannotCreateMetadataException cannotCreateMetadataException = new CannotCreateMetadataException(ex);

            var responsesWithProtectedObjectsAndParentsList = new List<(ProtectedObjectDetails, Microsoft.Graph.Event, Office365ChangeType, string, FileMetadataResponse, bool, Exception)>();

            // Each remaining event is registered with the error handler under its Id and is
            // returned with an invalid response carrying the shared exception. Any responses
            // collected before the failure are dropped.
            foreach (var metadataFile in metadataFilesContainingTuples)
            {
                ErrorHandler.SetError(metadataFile.OriginalObject.Id, cannotCreateMetadataException);
                responsesWithProtectedObjectsAndParentsList.Add((metadataFile.ProtectedObject, metadataFile.OriginalObject, metadataFile.ChangeType, metadataFile.ChangeKey, new FileMetadataResponse()
                {
                    IsValid = false,
                    ExternalSourceId = metadataFile.OriginalObject.Id,
                    ProtectedObjectGuid = string.Empty,
                    ProtectedObjectVersionGuid = string.Empty
                }, false, cannotCreateMetadataException));
            }

            return responsesWithProtectedObjectsAndParentsList;
        }
    }
}
