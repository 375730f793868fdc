/*
 * Turns deleted Exchange contacts into deletions of their backed-up copies, as an Akka.Streams
 * flow. Incoming contacts are batched, each batch is looked up as protected objects under the
 * container, and each match is deleted through the REST service. For every object the lookup
 * returns, and for every contact in a batch whose lookup failed, a deletion record is emitted, and
 * failures are recorded in the error handler. Cancellation exceptions are rethrown rather than
 * recorded.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveBex.Core.Office365.Features
{
    public partial class ExchangeContactsBackupFeature : BackupFeatureBase<Microsoft.Graph.ContactFolder, Microsoft.Graph.Contact>
    {
        /// <summary>
        /// The output tuple holds the deletion record, the change type, whether the cloud-backup
        /// delete succeeded, a backup-database flag and any error; the database flag is false on
        /// every path.
        /// </summary>
        protected override Flow<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, Exception), NotUsed> DeleteItem(ProtectedObjectDetails container, OfficeTaskDetails task)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // A one-output Balance is used only as the graph's inlet, so the parent id in each
                // input tuple is ignored.
                var balancerDeletedContactsFlow = builder.Add(new Balance<(Contact contact, Office365ChangeType changeType, string parentExternalId)>(1));
                // A one-input Merge is used only as the graph's outlet.
                var mergeFlow = builder.Add(new Merge<(Contact, Office365ChangeType, bool, bool, Exception)>(1));
                var getContactFlow = Flow.FromFunction<(Contact contact, Office365ChangeType changeType, string parentExternalId), Contact>(a => a.contact);
                // Batches hold up to 10 contacts or whatever arrived within one second; for
                // example, 25 contacts arriving at once give batches of 10, 10 and 5.
                var groupedWithinFlow = Flow.Create<Contact>().GroupedWithin(10, TimeSpan.FromSeconds(1));
                // Parallelism 1 sends one search at a time and keeps batch order.
                var getProtectedObjectFlow = Flow.Create<IEnumerable<Contact>>().SelectAsync(1, async current =>
                {
                    IList<Contact> enumerable = current.ToList();
                    try
                    {
                        var params_ = new ProtectedObjectUserSearchRequest
                        {
                            ExternalSourceIds = enumerable.Select(c => c.Id),
                            Parent = new NameAndGuidListRecord
                            {
                                Guid = container.Guid,
                                Name = container.Name
                            }
                        };

                        // Page size equals the batch size, so a single page can return a match for
                        // every contact in the batch.
                        var protectedObjects = await _selridorRestService.SearchProtectedObjectAsync(params_, (uint)enumerable.Count, pageNumber: 1, cancellationToken: task.CancellationSource.Token);

                        // Only objects the search returns are emitted, so contacts it does not
                        // find produce no output.
                        return protectedObjects.Select(s => (current: s, deleteInCloudBackup: true, deleteInBackupDatabase: false, ex: (Exception)null)).ToList();
                    }
                    catch (SelridorTaskCanceledException)
                    {
                        // Cancellation is rethrown so it ends the stream instead of being recorded
                        // as a per-contact error.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsBackupFeature), nameof(DeleteContact));
                        // When the search fails, every contact in the batch gets the error and a
                        // placeholder object that carries only its external id.
                        foreach (var contact in enumerable)
                        {
                            ErrorHandler.SetError(contact.Id, ex);
                        }

                        return enumerable.Select(s => (current: new ProtectedObjectDetails
                        {
                            ExternalSourceId = s.Id
                        }, deleteInCloudBackup: false, deleteInBackupDatabase: false, ex: ex)).ToList();
                    }
                });
                // Flattens each batch's list back into single items.
                var getProtectedObjectsFlow = Flow.Create<List<(ProtectedObjectDetails current, bool deleteInCloudBackup, bool deleteInBackupDatabase, Exception ex)>>().SelectMany(a => a);
                var mapFlow = Flow.FromFunction<(ProtectedObjectDetails current, bool deleteInCloudBackup, bool deleteInBackupDatabase, Exception exception), (Contact, bool, bool, Exception)>((current) =>
                {
                    // The record carries only the id and an @removed marker; names are added only
                    // when a delete is attempted and metadata exists.
                    var contact = new Contact
                    {
                        AdditionalData = new Dictionary<string, object>()
                        {
                            {"@removed", "{\"reason\": \"deleted\"}"}
                        },
                        Id = current.current.ExternalSourceId
                    };

                    try
                    {
                        // This flag is false only on the search-failure path, so these items pass
                        // the search error through.
                        if (current.deleteInCloudBackup == false)
                        { // contact not found in the backup
                            return (contact, false, false, current.exception);
                        }

                        // The returned bool becomes the cloud-backup result even if the metadata
                        // parsing below throws later.
                        var result = _selridorRestService.DeleteProtectedObject(current.current.Guid);
                        // Names come from the last version's JSON metadata, because the deleted
                        // contact itself carries no fields here.
                        if (!string.IsNullOrEmpty(current.current.LastVersion.Metadata?.Value))
                        {
                            var metadata = JsonConvert.DeserializeObject<ContactMetadata>(current.current.LastVersion.Metadata.Value);
                            contact.DisplayName = metadata.DisplayName;
                            contact.GivenName = metadata.GivenName;
                            contact.NickName = metadata.Nickname;
                            contact.Surname = metadata.Surname;
                        }
                        return (contact, result, false, current.exception);
                    }
                    catch (SelridorTaskCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeContactsBackupFeature), nameof(DeleteContact));
                        // The error is keyed by the external source id, the same key the
                        // search-failure path uses.
                        ErrorHandler.SetError(current.current.ExternalSourceId, ex);
                        return (contact, false, false, ex);
                    }


                });

                // Every item leaves tagged as a Delete change.
                var reverseChangeTypeFlow = Flow.FromFunction<(Contact current, bool deleteInCloudBackup, bool deleteInBackupDatabase, Exception exception), (Contact, Office365ChangeType, bool, bool, Exception)>((current) =>
                    (current: current.current, changeType: Office365ChangeType.Delete, current.deleteInCloudBackup, current.deleteInBackupDatabase, current.exception));

                builder.From(balancerDeletedContactsFlow)
                    .Via(getContactFlow)
                    .Via(groupedWithinFlow)
                    .Via(getProtectedObjectFlow)
                    .Via(getProtectedObjectsFlow)
                    .Via(mapFlow)
                    .Via(reverseChangeTypeFlow)
                    .To(mergeFlow);

                // Exposes the balance inlet and the merge outlet so that the graph behaves as a
                // single flow.
                return new FlowShape<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, Exception)>(balancerDeletedContactsFlow.In, mergeFlow.Out);
            }));
        }
    }
}
