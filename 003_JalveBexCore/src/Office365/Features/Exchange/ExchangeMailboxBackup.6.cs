/*
 * Sends message metadata to the Selridor service for one mailbox backup batch and returns a result
 * entry for each message it handles. Entries are grouped by message id so only the most recently
 * modified copy is sent; older copies and entries already flagged invalid are returned at once
 * with an invalid response. Valid entries are streamed to SendMetadataFilesAsync and each response
 * is matched back to its entry by external source id. Server and cancellation errors propagate
 * unchanged, while any other error marks the remaining entries as failed through ErrorHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Common.Features;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackup :
        BackupFeatureAkkaBase<MailFolder, Message>
    {

        protected override async Task<List<(Message item, Office365ChangeType changeType, string parentId, FileMetadataResponse metadataResponse, bool metadataIsValid , Exception ex)>> SendMetadataFiles(IEnumerable<(Message item, Office365ChangeType changeType, string parentId, List<Attachment> attachments, bool metadataIsValid, Exception ex)> items,
            CancellationToken cancellationToken = default)
        {
            // Materialized once so it can be enumerated several times and still be read in the
            // general catch block.
            var valuesWithAttachment = items.ToList();

            try
            {
                // For example, two entries with id "A" modified at 10:00 and 09:00 give Main as
                // the 10:00 entry and Duplicates as the 09:00 entry.
                var grouped =
                    (from c in valuesWithAttachment
                    group c by c.item.Id
                    into g
                    let values = g.OrderByDescending(c => c.item.LastModifiedDateTime).ToArray()
                    select new
                    {
                        Main = values.First(),
                        Duplicates = values.Skip(1).ToArray()
                    }).ToList();

                var duplicatedItems = grouped.SelectMany(c => c.Duplicates);

                // Older copies are never sent; they are returned with an invalid response and keep
                // their original exception.
                List<(Message item, Office365ChangeType changeType, string parentId, FileMetadataResponse metadataResponse, bool metadataIsValid, Exception ex)> failedMetadatas =
                    duplicatedItems
                        .Select(c => (c.item, c.changeType, c.parentId, new FileMetadataResponse
                        {
                            IsValid = false
                        }, false, c.ex))
                        .ToList();

                // From here on, including in the catch block, this holds only the newest entry per
                // message id.
                valuesWithAttachment = grouped.Select(c => c.Main).ToList();

                Dictionary<string, (Message item, Office365ChangeType changeType, string parentId, List<Attachment>
                    attachments, bool metadataIsValid, Exception ex)> valuesWithAttachmentDic =
                    new Dictionary<string, (Message item, Office365ChangeType changeType, string parentId, List<Attachment>
                        attachments, bool metadataIsValid, Exception ex)>();

                foreach (var c in valuesWithAttachment)
                {
                    if (c.metadataIsValid)
                    {
                        Logger.Verbose("Send metadata for {message}", c.item.Id);
                        // Ids are unique after grouping, so Add cannot meet an existing key.
                        valuesWithAttachmentDic.Add(c.item.Id, c);
                    }
                    else
                    {
                        Logger.Verbose("Send metadata is failed for {message}", c.item.Id);

                        failedMetadatas.Add((c.item, c.changeType, c.parentId, new FileMetadataResponse()
                        {
                            IsValid = false
                        }, false, c.ex));
                    }
                }

                // Requests are built lazily from the dictionary values, and responses come back as
                // an async stream.
                var sendFilesForMetadataQueries = _selridorRestService.SendMetadataFilesAsync(
                    valuesWithAttachmentDic.Values.Select(c => CreateFileMetadataRequest(c.item, c.parentId, c.attachments)),
                    cancellationToken);

                await foreach (var result in sendFilesForMetadataQueries)
                {
                    // The response's ExternalSourceId is used as the message id; an id missing
                    // from the dictionary throws KeyNotFoundException, which the general catch
                    // below handles.
                    var value = valuesWithAttachmentDic[result.ExternalSourceId];

                    // The entry carries the service's own response, while its metadataIsValid flag
                    // is set to false.
                    failedMetadatas.Add((value.item, value.changeType, value.parentId, result, false, value.ex));
                }

                return failedMetadatas;
            }
            catch (ServerException)
            {
                // Server and cancellation exceptions leave this method unchanged and skip the
                // per-item error recording below.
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
                    // For null references the whole input batch is also written to the log as a
                    // structured object.
                    this.Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", nameof(ExchangeMailboxBackup),
                        "SendMetadataFiles", items);
                }
                else
                {
                    this.Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup), "SendMetadataFiles");
                }

                // One wrapper exception is shared by every entry still held in
                // valuesWithAttachment.
                var innerEx = new CannotCreateMetadataException(ex);

                var failedMetadatas =
                    new List<(Message item, Office365ChangeType changeType, string parentId,
                        FileMetadataResponse metadataResponse, bool metadataIsValid, Exception ex)>();

                // This is the full input list if the failure came before the grouping finished,
                // otherwise only the newest entry per id, so already split-off duplicates are not
                // returned.
                foreach (var item in valuesWithAttachment)
                {
                    ErrorHandler.SetError(item.item.Id, innerEx);
                    failedMetadatas.Add((item.item, item.changeType, item.parentId, new FileMetadataResponse()
                    {
                        IsValid = false
                    }, false, innerEx));
                }
                
                return failedMetadatas;
            }
        }
    }
}
