/*
 * Mailbox backup code for an Akka-streams pipeline: it patches a protected container's deleted
 * flag and external source id through the REST service and caches the result, fills a message's
 * receive/sent time and subject from JSON metadata, declares the container and item types and
 * feature name, and provides a stream stage that attaches each changed message's non-inline
 * attachments.
 */
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.Responses;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.Exchange;
using JalveBex.Core.Office365.TaskDetails;
using JalveBex.Core.Services;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackup : BackupFeatureAkkaBase<MailFolder, Message>
    {
        /// <summary>
        /// Returns false when the service returns null, leaving the cached entry untouched; on
        /// success it overwrites the entry keyed by containerGuid.
        /// </summary>
        private bool UpdateContainer(IOffice365TaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers, string containerGuid, bool? isRemoved, string externalSourceId)
        {
            var updatePatch = new ProtectedObjectsPatchRequest();
            // A null isRemoved or blank externalSourceId leaves that patch field unset, yet the
            // patch is sent either way.
            if (isRemoved.HasValue)
            {
                updatePatch.Deleted = isRemoved.Value;
            }
            if (!string.IsNullOrWhiteSpace(externalSourceId))
            {
                updatePatch.ExternalSourceId = externalSourceId;
            }

            // Checked just before the remote call, so a cancelled task throws instead of issuing
            // the update.
            task.CancellationSource.Token.ThrowIfCancellationRequested();
            ProtectedObjectDetails targetContainerDetails = _selridorRestService.UpdateProtectedObject(containerGuid, updatePatch);
            if (targetContainerDetails is null)
                return false;

            targetContainers[containerGuid] = targetContainerDetails;
            return true;
        }

        private void AddDeleteObjectToDictionary(Message current, string metadata)
        {
            EmailMetadata data = JsonConvert.DeserializeObject<EmailMetadata>(metadata);
            // Creates the dictionary only when missing, so existing entries are kept.
            current.AdditionalData ??= new Dictionary<string, object>();
            // The metadata holds Unix milliseconds, so 1000 becomes one second after the epoch in
            // UTC.
            current.AdditionalData["ReceiveSentDateTime"] = DateTimeOffset.FromUnixTimeMilliseconds(data.ReceiveSentDateTime);
            current.Subject = data.Subject;
        }

        internal override Lazy<FileType> ContainerType => new Lazy<FileType>(FileType.DIRECTORY);
        internal override Lazy<FileType> ItemType => new Lazy<FileType>(FileType.EMAIL);
        internal override Lazy<string> FeatureName => new Lazy<string>("mailbox");

        /// <summary>
        /// Parallelism 1 handles one message at a time in input order; messages whose
        /// HasAttachments is false or null get a null attachment list, and every element leaves
        /// with dryRun false and a null exception.
        /// </summary>
        Flow<(Message item, Office365ChangeType changeType, string parentFolderId), (Message item, Office365ChangeType changeType, string parentFolderId, List<Attachment> attachments, bool dryRun, Exception exception), NotUsed> GetAttachmentsInformation(string userId) =>
            Flow.Create<(Message item, Office365ChangeType changeType, string parentFolderId)>().SelectAsync(1, async i => (i.item, i.changeType, i.parentFolderId,
                i.item.HasAttachments.GetValueOrDefault() ? await _providerBase.GetNonInlineAttachmentsAsyncEnumerable(userId, i.item.Id).ToListAsync() : null,
                false, (Exception)null));
    }
}
