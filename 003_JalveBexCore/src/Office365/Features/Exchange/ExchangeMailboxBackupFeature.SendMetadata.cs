/*
 * Uploads metadata for a batch of mailbox messages to the cloud REST service and turns each input
 * into a result tuple holding the response, a flag and any exception. Messages are grouped by id
 * so that only the most recently modified copy is sent, and older copies become results through
 * the caller's factory. Responses are matched back to their messages by external source id. If
 * sending fails without interrupting the task, each message that was to be sent is recorded as
 * failed and given an invalid response.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
    #region Stage: Send

    private async Task<List<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string, FileMetadataResponse,
        bool, Exception)>> SendMetadataFiles(
        IEnumerable<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string)> enumerable,
        Func<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string), (ProtectedObjectDetails, MessageItem,
            Office365ChangeType, string, FileMetadataResponse, bool, Exception)> createDuplicateResult,
        CancellationToken cancellationToken)
    {
        // The input is enumerated once here. If an exception is thrown, the catch block reports
        // whichever list is current at that moment: all inputs if grouping failed, otherwise only
        // the kept items.
        var enumerableList = enumerable.ToList();
        try
        {
            var groups = enumerableList
                .GroupBy(i => i.Item2.Id)
                .Select(g =>
                {
                    // Sorting newest first makes ordered[0] the copy to send and the rest its
                    // duplicates. For example, three copies with id A give one item and two
                    // duplicates. A group always has at least one element, so the index is valid.
                    var ordered = g.OrderByDescending(c => c.Item2.LastModifiedTime).ToArray();
                    return (Item: ordered[0], Duplicates: ordered[1..]);
                })
                .ToList();

            var fileMetadataResponseList = groups
                .SelectMany(d => d.Duplicates)
                .Select(createDuplicateResult)
                .ToList();

            enumerableList = groups.Select(c => c.Item).ToList();

            var itemsById =
                new Dictionary<string, (ProtectedObjectDetails, MessageItem, Office365ChangeType, string)>();
            foreach (var item in enumerableList)
            {
                Logger.Verbose("BatchGet metadata for {Message}", item.Item2.Id);
                // Add throws on a repeated id, which the grouping rules out. The dictionary lets
                // streamed responses be mapped back to their message.
                itemsById.Add(item.Item2.Id, item);
            }

            // Metadata is sent as V2 only when the MetadataV3 toggle is disabled.
            var cloudVersion = _featureToggleManager.IsDisable(FeatureToggleId.MetadataV3)
                ? CloudVersion.V2
                : CloudVersion.V3;

            // Each request uses the message id as the external id and, with ".eml" appended, as
            // the file name. Its timestamp is the last-modified time converted to UTC Unix
            // milliseconds.
            await foreach (var fileMetadataResponse in _cloudRestService.SendMetadataFilesAsync(itemsById.Values
                               .Select(i => new FileMetadataRequest(i.Item2.Id, i.Item2.Id + ".eml",
                                   i.Item1.Guid, ItemType,
                                   string.Empty, new DateTimeOffset(i.Item2.LastModifiedTime.ToUniversalTime())
                                       .ToUnixTimeMilliseconds(),
                                   null, CreateMetadata(i.Item2), null, cloudVersion)).ToList(), cancellationToken))
            {
                // The indexer throws if the service returns an id outside this batch, and that
                // exception lands in the catch block.
                var item = itemsById[fileMetadataResponse.ExternalSourceId];
                fileMetadataResponseList.Add((item.Item1, item.Item2, item.Item3, item.Item4, fileMetadataResponse, false, null));
            }

            return fileMetadataResponseList;
        }
        catch (Exception ex)
        {
            // Exceptions that TaskStateHandler classes as interrupting are rethrown, so the task
            // stops instead of reporting per-item failures.
            if (TaskStateHandler.ShouldInterruptTask(ex)) throw;
            // For a NullReferenceException, the whole original input is logged along with the
            // error.
            if (ex is NullReferenceException)
                Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}",
                    nameof(ExchangeMailboxBackupFeature), nameof(SendMetadataFiles), enumerable);
            else
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackupFeature), nameof(SendMetadataFiles));

            // One wrapped exception is shared by every item. Duplicate results and responses
            // gathered before the failure are discarded, so the returned list holds only entries
            // of enumerableList.
            var cannotCreateException = new CannotCreateMetadataException(ex);
            var failedList =
                new List<(ProtectedObjectDetails, MessageItem, Office365ChangeType, string, FileMetadataResponse, bool,
                    Exception)>();
            foreach (var item in enumerableList)
            {
                ErrorHandler.SetError(item.Item2.Id, cannotCreateException);
                failedList.Add((item.Item1, item.Item2, item.Item3, item.Item4,
                    new FileMetadataResponse
                    {
                        IsValid = false,
                        ExternalSourceId = string.Empty,
                        ProtectedObjectGuid = string.Empty, ProtectedObjectVersionGuid = string.Empty
                    }, false, cannotCreateException));
            }

            return failedList;
        }
    }

    #endregion
}
