/*
 * Backs up Exchange contacts by uploading each one through the Selridor REST service, and keeps
 * the list of contact folders (containers) up to date through Microsoft Graph delta queries.
 * SendContact builds a one-in, one-out stream stage that serializes each contact into a
 * SelridorContact, uploads it into the named container, and emits a result tuple instead of
 * failing the stream. SynchronizeFlatContainersStructure pages through folder changes, starting
 * fresh or from the delta link stored in the synchronization token. It yields every folder that is
 * not deleted and writes the new delta link back into the token. The lazy properties supply the
 * feature name and file types used when elements are built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Akka.Streams.Dsl;
using JalveBex.Core.Akkling;
using JalveBex.Core.HelperExtensions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Common;
using JalveBex.Core.Office365.DTO.SelridorRest.ContactMetadata;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Helpers;
using MediatR;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using FileMetadataResponse = JalveBex.Core.SelridorRestCommunication.DTO.Response.FileMetadataResponse;

namespace JalveBex.Core.Office365.Features
{
    public partial class ExchangeContactsBackupFeature : BackupFeatureBase<ContactFolder, Contact>
    {
        /// <summary>
        /// Each output tuple holds the contact, a change type, an upload-success flag, a second
        /// flag that is always false here, and the caught exception or null. The string in the
        /// input tuple is never read.
        /// </summary>
        internal Akka.Streams.Dsl.Flow<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, Exception), Akka.NotUsed>
            SendContact(OfficeTaskDetails task, ProtectedObjectDetails container)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // The single-port Balance and Merge act only as the graph's entry and exit, so the
                // chain below can be exposed as a FlowShape.
                var broadcast = builder.Add(new Balance<(Contact, Office365ChangeType, string)>(1));
                var zip = builder.Add(new Merge<(Contact, Office365ChangeType, bool, bool, Exception)>(1));

                // Only the contact goes on, and the input change type is dropped. SelectAsync with
                // parallelism 1 uploads one contact at a time, in input order.
                var selectFromMessageWithHandlingTuple =
                    Flow.FromFunction<(Contact, Office365ChangeType, string), Contact>(i => i.Item1).Via(
                        Flow.Create<Contact>().SelectAsync(1, async current =>
                        {
                            try
                            {
                                SelridorContact contactContent = new SelridorContact(current, null);

                                var contentJsonString = JsonConvert.SerializeObject(contactContent);
                                var contentBytes = Encoding.UTF8.GetBytes(contentJsonString);

                                await using var stream = contactContent.ToStream();

                                var element = contactContent.ToElement(CloudName.Value, FeatureName.Value, container.Name);
                                // The element size is taken from the same stream that is uploaded,
                                // so the declared size matches the bytes sent.
                                element.ElementSize = stream.Length;

                                var restResponse = await _selridorRestService.PutStreamAsync<ElementResponse>(
                                    task.UserSettings.User.Guid, element, stream, task.CancellationSource.Token);

                                // A missing Content or Elements, or any non-zero ErrorCode, counts
                                // as a failed upload even when no exception was thrown.
                                var success = restResponse.Content?.Elements != null && restResponse.ErrorCode == 0;

                                return (current, success, false, (Exception) null);
                            }
                            catch (Exception ex)
                            {
                                // A failure does not end the stream. The error is recorded under
                                // the contact's Id, and the exception travels downstream in the
                                // tuple.
                                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsBackupFeature),
                                    nameof(SendContact));
                                ErrorHandler.SetError(current.Id, ex);

                                return (current, false, false, ex);
                            }
                        }));

                // Every contact leaves with the change type Add | Update, whatever change type it
                // arrived with.
                var transformToBaseDataWithContextTuple =
                    Flow.FromFunction<(Contact, bool, bool, Exception), (Contact, Office365ChangeType, bool, bool, Exception)>(
                        current => (current.Item1, Office365ChangeType.Add | Office365ChangeType.Update, current.Item2, false, current.Item4));

                builder.From(broadcast)
                    .Via(selectFromMessageWithHandlingTuple)
                    .Via(transformToBaseDataWithContextTuple)
                    .To(zip);

                return new FlowShape<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, Exception)>(broadcast.In, zip.Out);
            }));
        }

        internal override async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeFlatContainersStructure(OfficeTaskDetails task,
            IReadOnlyCollection<ProtectedObjectDetails> synchronizedContainers, User sourceAccount, SynchronizationToken synchronizationToken)
        {
            IReadOnlyCollection<ContactFolder> changes = null;
            DeltaRequestPageHandler<ContactFolder> pageHandler = new DeltaRequestPageHandler<ContactFolder>();

            // When no delta link is stored, the full delta query starts. Otherwise the stored link
            // is restored, its request runs synchronously, and the result is wrapped in a
            // completed task.
            var delta = string.IsNullOrEmpty(synchronizationToken?.DeltaContainers)
                ? sourceAccount.ContactFolders.Delta().Request().GetAsync()
                : Task.FromResult(pageHandler.SetContent(synchronizationToken.DeltaContainers).GetNextRequest()
                    .GetAsync().GetAwaiter().GetResult());

            // On the first pass changes is null, and null?.Count is null, which is not 0, so the
            // loop body always runs once. The loop stops after a page with zero items.
            while (changes?.Count != 0)
            {
                var response = await delta;

                // Leaving here skips the token update at the end, so the stored delta link stays
                // as it was.
                if (response == null)
                {
                    yield break;
                }

                // The page is recorded so the handler can give its final delta link after the
                // loop.
                pageHandler.AddPage(response);
                changes = response.ToList();

                // Deleted folders are skipped and are not yielded as containers.
                foreach (var assignedLicense in changes.Where(i => !i.IsDeleted()))
                    yield return ToContainer(assignedLicense, task);
            }

            // The new delta link is stored only when the loop ends normally.
            synchronizationToken.DeltaContainers = pageHandler.DeltaRequest;
        }

        /// <summary>
        /// Each read creates a new Lazy. FeatureName "contacts" is passed to ToElement when each
        /// uploaded element is built.
        /// </summary>
        internal override Lazy<FileType> ContainerType => new Lazy<FileType>(FileType.DIRECTORY);
        internal override Lazy<string> FeatureName => new Lazy<string>("contacts");
        internal override Lazy<FileType> ItemType => new Lazy<FileType>(FileType.CONTACT_V2);
    }
}
