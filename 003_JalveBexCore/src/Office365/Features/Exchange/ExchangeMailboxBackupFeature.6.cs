/*
 * Gets backup metadata for batches of Exchange messages and records how their uploads ended.
 * SendMetadataFiles keeps the newest entry for each message id and gives every older copy an
 * invalid metadata response. It sends the kept entries to the cloud REST service and matches each
 * streamed response back to its message by external source id. If anything fails, it records an
 * error for each item and returns invalid responses instead. MarkUploadResult sets the ignore
 * flags on an item tuple when the upload response reports the message as not found or its MIME
 * conversion failed.
 */
using System.Runtime.CompilerServices;
using Akka.Streams.Dsl;
using Microsoft.Graph;
using JalveBex.Core.Infrastructure.Configuration;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.Constants;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Core;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Constants;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Tasks;
using Serilog;
using Serilog.Events;

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
    private async Task<List<(ProtectedObjectDetails ProtectedObjectDetails, MessageItem Item, Office365ChangeType changeType, string Path, FileMetadataResponse MetadataResponse, bool Ignore, Exception BackupException)>> SendMetadataFiles(
        IEnumerable<(ProtectedObjectDetails ProtectedObjectDetails, MessageItem Item, Office365ChangeType changeType, string Path)> current,
        CancellationToken cancellationToken)
    {
        var items = current.ToList();
        try
        {
            // Entries are grouped by message id with the newest LastModifiedTime first. For
            // example, three copies modified at 10:00, 11:00 and 12:00 keep the 12:00 copy as
            // Item, and the other two become Duplicates.
            var groupEnumerable = items.GroupBy(d => d.Item.Id)
                .Select(g =>
                {
                    var groupList = g.OrderByDescending(c => c.Item.LastModifiedTime).ToArray();
                    // A group with only one entry gets an empty Duplicates array from the range.
                    return new { Item = groupList[0], Duplicates = groupList[1..] };
                }
            ).ToList();
            var validIds = groupEnumerable
                .SelectMany(d => d.Duplicates);
            // Duplicates go into the result first with IsValid false, empty ids, Ignore false and
            // no exception, so no metadata is requested for them.
            var result = validIds
                .Select(c => (c.Item1, c.Item2, c.Item3, c.Item4, new FileMetadataResponse
                {
                    IsValid = false,
                    ExternalSourceId = string.Empty,
                    ProtectedObjectGuid = string.Empty,
                    ProtectedObjectVersionGuid = string.Empty
                }, false, (Exception)null))
                .ToList();
            // Replacing items here means that a failure after this point reports errors only for
            // the deduplicated entries.
            items = groupEnumerable.Select(c => c.Item).ToList();

            var dictionary = new Dictionary<string, (ProtectedObjectDetails, MessageItem, Office365ChangeType, string)>();
            foreach (var item in items)
            {
                Logger.Verbose("BatchGet metadata for {Message}", item.Item2.Id);
                // Add throws on a repeated key, and the grouping above prevents repeated keys.
                dictionary.Add(item.Item2.Id, item);
            }

            var values = dictionary.Values;
            // Object and version guids are sent as Guid.Empty. The "u" format writes the time as
            // yyyy-MM-dd HH:mm:ssZ.
            var list = values
                .Select(c => new FileMetadataRequest(objectVersionGuid: Guid.Empty.ToString(),
                    protectedObjectGuid: Guid.Empty.ToString(),
                    type: SelridorObjectTypes.Email,
                    externalSourceId: c.Item2.Id,
                    lastModified: c.Item2.LastModifiedTime.ToString("u"))).ToList();

            await foreach (var metadata in _cloudRestService.SendMetadataFilesAsync(list, cancellationToken))
            {
                // A response whose ExternalSourceId matches no request makes this indexer throw
                // KeyNotFoundException, which is handled by the catch below.
                var itemTuple = dictionary[metadata.ExternalSourceId];
                result.Add((itemTuple.Item1,
                    itemTuple.Item2,
                    itemTuple.Item3,
                    itemTuple.Item4,
                    metadata,
                    false,
                    (Exception)null));
            }

            return result;
        }
        catch (Exception ex)
        {
            // Exceptions that ShouldInterruptTask flags are rethrown without being logged or
            // recorded.
            if (ex.ShouldInterruptTask())
                throw;
            // Only a NullReferenceException also logs the input batch.
            if (ex is NullReferenceException)
                Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", nameof(ExchangeMailboxBackupFeature), nameof(SendMetadataFiles),
                    current);
            else
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackupFeature), nameof(SendMetadataFiles));
            // One wrapper exception is shared by every item in the batch.
            var cannotCreateMetadataException = new CannotCreateMetadataException(ex);
            var list = new List<(ProtectedObjectDetails ProtectedObjectDetails, MessageItem Item, Office365ChangeType changeType, string Path, FileMetadataResponse MetadataResponse, bool Ignore, Exception BackupException)>();
            foreach (var obj in items)
            {
                ErrorHandler.SetError(obj.Item.Id, cannotCreateMetadataException);
                list.Add((obj.ProtectedObjectDetails, obj.Item, obj.changeType, obj.Path, new FileMetadataResponse()
                {
                    IsValid = false,
                    ExternalSourceId = string.Empty,
                    ProtectedObjectGuid = string.Empty,
                    ProtectedObjectVersionGuid = string.Empty
                }, false, cannotCreateMetadataException));
            }

            // Any responses already added to result are discarded, and this list replaces them.
            return list;
        }
    }

    /// <summary>
    /// Item6 is the Ignore flag and Rest.Item1 is the unnamed eighth bool. Both are set together.
    /// </summary>
    private (ProtectedObjectDetails ProtectedObjectDetails, MessageItem Item, Office365ChangeType changeType, string Path, FileMetadataResponse MetadataResponse, bool Ignore, Exception BackupException, bool) MarkUploadResult(
        MessagesBytesResponse b,
        (ProtectedObjectDetails ProtectedObjectDetails, MessageItem Item, Office365ChangeType changeType, string Path, FileMetadataResponse MetadataResponse, bool Ignore, Exception BackupException, bool) i)
    {
        if (b.NotFound)
        {
            i.Item6 = true;
            i.Rest.Item1 = true;
        }

        if (b.MimeConversionFailed)
        {
            i.Item6 = true;
            i.Rest.Item1 = true;
            // Only a MIME conversion failure records an error. A not-found message is simply
            // flagged.
            ErrorHandler.SetError(b.Id, ErrorCode.EwsMimeContentConversionFailed);
        }

        // The tuple is a value type passed by copy, so callers must use the returned value to see
        // the flags.
        return i;
    }
}
