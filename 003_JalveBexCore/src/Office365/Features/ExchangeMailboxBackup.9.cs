/*
 * Prepares mail items for backup by sending one metadata record per message to the Selridor REST
 * service and pairing each reply with the message it describes. Messages sharing an Id are
 * deduplicated first, and the extra copies are marked invalid without being sent. Items already
 * flagged invalid skip the service and also get an invalid response. If the service call fails
 * with an unexpected error, every pending item gets a CannotCreateMetadataException recorded and
 * an invalid response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.Communications;
using JalveBex.Core.Communications.DTO.Response;
using JalveBex.Core.Default.Infrastructure;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Helpers;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        /// <summary>
        /// The result holds one entry per input in the success path: duplicates first, then items
        /// that were invalid on input, then sent items in the order the service replies.
        /// </summary>
        private async Task<List<(Message MailItem,
            Office365ChangeType CloudObjectStatus,
            string ContainerGuid,
            FileMetadataResponse FileMetadata,
            bool IsValid,
            Exception Exception)>>
            SendMetadataFiles(IEnumerable<(Message MailItem,
                Office365ChangeType CloudObjectStatus,
                string ContainerGuid,
                List<Attachment> Attachments,
                bool IsValid,
                Exception Exception)> mailItems)
        {
            var items = mailItems.ToList();

            try
            {
                // Sorting newest first puts the latest copy at index 0. For Id "A" modified at
                // 10:00, 12:00 and 11:00, the 12:00 copy is kept and the other two are treated as
                // duplicates.
                var checksumGroups = items.GroupBy(x => x.MailItem.Id).Select(x =>
                    x.OrderByDescending(c => c.MailItem.LastModifiedDateTime).ToArray());

                // For a group of one, the range x[1..] is an empty array, so that message has no
                // duplicates.
                var duplicates = checksumGroups.Select(x => new { Item = x[0], Duplicates = x[1..] }).ToList();

                var fileMetadatas = duplicates.SelectMany(x => x.Duplicates).Select(x => (
                    x.MailItem,
                    x.CloudObjectStatus,
                    x.ContainerGuid,
                    FileMetadata: new FileMetadataResponse { IsValid = false },
                    IsValid: false,
                    x.Exception)).ToList();

                // From here on `items` holds only the newest copy per Id, and the catch block
                // below reports on whichever list is current when the failure happens.
                items = duplicates.Select(x => x.Item).ToList();

                var sentTasks = new Dictionary<string, (Message MailItem,
                    Office365ChangeType CloudObjectStatus,
                    string ContainerGuid,
                    List<Attachment> Attachments,
                    bool IsValid,
                    Exception Exception)>();

                foreach (var mailItem in items)
                {
                    if (mailItem.IsValid)
                    {
                        _task.Logger.Verbose("Send metadata for {message}", mailItem.MailItem.Id);
                        // Ids are unique after grouping, so Add cannot hit a duplicate key.
                        sentTasks.Add(mailItem.MailItem.Id, mailItem);
                    }
                    else
                    {
                        _task.Logger.Verbose("Send metadata is failed for {message}", mailItem.MailItem.Id);
                        fileMetadatas.Add((
                            mailItem.MailItem,
                            mailItem.CloudObjectStatus,
                            mailItem.ContainerGuid,
                            new FileMetadataResponse { IsValid = false },
                            false,
                            mailItem.Exception));
                    }
                }

                // Nullable dates stay null, and `.DateTime` drops the offset of the
                // DateTimeOffset.
                var request = sentTasks.Values.Select(x => new FileMetadataRequest
                {
                    ExternalSourceId = x.MailItem.Id,
                    CreatedDate = x.MailItem.CreatedDateTime?.DateTime,
                    LastEditDate = x.MailItem.LastModifiedDateTime?.DateTime,
                    ContainerId = x.ContainerGuid,
                    IsCollection = false,
                    Name = x.MailItem.Subject,
                    Type = FileMetadataType.Mail
                });

                // The service streams its responses, and they are consumed as they arrive.
                var taskMetadata = _task._selridorRestService.SendMetadataFilesAsync(request, _cancellationToken);

                await foreach (var response in taskMetadata)
                {
                    // Responses are matched back to their message by ExternalSourceId. An Id not
                    // in the dictionary throws KeyNotFoundException, which falls to the general
                    // catch.
                    var mailItem = sentTasks[response.ExternalSourceId];

                    fileMetadatas.Add((mailItem.MailItem, mailItem.CloudObjectStatus, mailItem.ContainerGuid, response, false, mailItem.Exception));
                }

                return fileMetadatas;
            }
            catch (ServerException)
            {
                // Server errors and cancellation propagate unchanged to the caller instead of
                // being turned into per-item failures.
                throw;
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // For a NullReferenceException, the raw input items are logged as a structured
                // object to help locate the null field.
                if (ex is NullReferenceException)
                    _task.Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", nameof(ExchangeMailboxBackup), nameof(SendMetadataFiles), mailItems);
                else
                    _task.Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackup), nameof(SendMetadataFiles));

                // A single wrapped exception instance is shared by every item reported below.
                var nre = new CannotCreateMetadataException(ex);

                var fileMetadatas = new List<(Message MailItem,
                    Office365ChangeType CloudObjectStatus,
                    string ContainerGuid,
                    FileMetadataResponse FileMetadata,
                    bool IsValid,
                    Exception Exception)>();

                foreach (var mailItem in items)
                {
                    // The error is recorded against the message Id before the invalid entry is
                    // built for it.
                    _task.ErrorHandler.SetError(mailItem.MailItem.Id, nre);
                    fileMetadatas.Add((mailItem.MailItem, mailItem.CloudObjectStatus, mailItem.ContainerGuid,
                        new FileMetadataResponse { IsValid = false },
            false,
                        nre));
                }

                // The caller receives a result instead of an exception, with every entry invalid
                // and carrying the wrapped error.
                return fileMetadatas;
            }
        }
    }
}
