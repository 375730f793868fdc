/*
 * Builds Akka.NET stream stages for backing up Exchange contacts. BackupContactFlow tags each
 * contact through DecorateWithAction, then sends the tagged tuple into a delete branch and an
 * upload branch and merges their result tuples into one output. SaveFilesToFileSystem is a
 * separate stage that serializes a contact, writes it through StageProvider, and adds its byte
 * count to the shared _backupSize counter and to Mediator diagnostics. Failures become
 * unsuccessful result tuples that carry the exception, except DeviceOutOfSpaceException, which is
 * rethrown.
 */
using System;
using System.IO;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Common;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers.GraphProviders;
using JalveBex.Core.Office365.Providers.StageProviders;
using Microsoft.Graph;
using SelridorContainerDetails = JalveBex.Core.SelridorRestCommunication.DTO.ProtectedObjectDetails;
using OfficeTaskDetails = JalveBex.Core.Office365.DTO.OfficeTaskDetails;

namespace JalveBex.Core.Office365.Features
{
    public partial class ExchangeContactsBackupFeature : BackupFeatureBase<ContactFolder, Contact>
    {
        /// <summary>
        /// Each input element yields one result tuple. IsSuccess is true only when the contact was
        /// written to stage storage, and ObjectObjectGuid and TempGuid come from the element's
        /// metadata response.
        /// </summary>
        private Flow<(Contact Data, Office365ChangeType ActionType, string _metaName, FileMetadataResponse
            MetadataResponse, bool Skip), (Contact Data, Office365ChangeType ActionType, bool IsSuccess, string
                ObjectObjectGuid, string TempGuid, bool Skip, Exception Exception), NotUsed> SaveFilesToFileSystem(
                    OfficeTaskDetails task)
        {
            // SelectAsync runs up to Configuration.ConcurrencySize saves at once and still emits
            // results in input order.
            return Flow.Create<(Contact Data, Office365ChangeType ActionType, string _metaName,
                    FileMetadataResponse
                    MetadataResponse, bool Skip)>()
                .SelectAsync(Configuration.ConcurrencySize,
                    async data =>
                    {
                        try
                        {
                            // Because of operator precedence this reads as (metadata present and
                            // invalid) or Skip. Such elements go on as unsuccessful without
                            // touching storage, and a null MetadataResponse alone does not stop
                            // here.
                            if (data.MetadataResponse != null && !data.MetadataResponse.IsValid || data.Skip)
                                return (data.Data, data.ActionType, false, null, null, data.Skip, null);

                            var selridorContract = new SelridorContact(data.Data, null);
                            var stream = selridorContract.ToStream();
                            // The serialized length is stored under "size" before the save, so it
                            // stays recorded even if the save then fails.
                            data.Data.AdditionalData["size"] = stream.Length;
                            // An empty serialization is replaced by Stream.Null, so SaveAsync
                            // always receives a stream instance.
                            await using var streamToSave = stream.Length > 0 ? stream : Stream.Null;
                            await StageProvider.SaveAsync(streamToSave, data.MetadataResponse);
                            // The shared backup size and the diagnostic counter grow only after
                            // SaveAsync returns; an exception from the save skips both.
                            _backupSize.AddAndGet(streamToSave.Length);
                            // If the task's token is cancelled during the publish, the exception
                            // reaches the general catch below and yields a failed tuple.
                            await Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId, counter:
                                new DeltaCounter(bytesTransferred: streamToSave.Length)), task.CancellationSource.Token);

                            return (data.Data, data.ActionType, true, data.MetadataResponse.ProtectedObjectGuid,
                                data.MetadataResponse.TempGuid, data.Skip, null);
                        }
                        catch (InvalidFileSizeException e)
                        {
                            // The contact Id fills both the Name and Id placeholders. TempGuid is
                            // read null-safely because the metadata response may be absent.
                            Logger.Error("Files size don't match. File details: Name={dataContactId}.eml, TempGuid={dataMetadataResponseTempFileName}, Id={dataContactId}",
                                data.Data.Id,
                                data.MetadataResponse?.TempGuid,
                                data.Data.Id);

                            // Recording the error against the contact Id and returning a tuple,
                            // rather than throwing, keeps the stream running for the other
                            // contacts.
                            ErrorHandler.SetError(data.Data.Id, e);

                            return (data.Data, data.ActionType, false, data.MetadataResponse?.ProtectedObjectGuid,
                                data.MetadataResponse?.TempGuid, data.Skip, e);
                        }
                        catch (DeviceOutOfSpaceException)
                        {
                            // Rethrowing fails the SelectAsync stage and with it the stream,
                            // instead of producing a per-contact failure.
                            throw;
                        }
                        catch (Exception e)
                        {
                            Logger.ErrorWithSource(e, "has thrown an exception");

                            ErrorHandler.SetError(data.Data.Id, e);

                            return (data.Data, data.ActionType, false, data.MetadataResponse?.ProtectedObjectGuid,
                                data.MetadataResponse?.TempGuid, data.Skip, e);
                        }
                    });
        }

        /// <summary>
        /// Results from the delete and upload branches are interleaved by the merge, so output
        /// order can differ from input order.
        /// </summary>
        internal Flow<Contact, (Contact Data, Office365ChangeType ActionType, bool IsSuccess, bool Skip, Exception
                Exception), NotUsed>
            BackupContactFlow(
                OfficeTaskDetails task, SelridorContainerDetails container, User sourceAccount)
        {
            return Flow.FromGraph(
                GraphDsl.Create(
                    builder =>
                    {
                        // Balance and Merge with one port each serve as pass-through entry and
                        // exit points for the outer graph.
                        var broadcast = builder.Add(new Balance<Contact>(1));
                        var merge = builder.Add(new Merge<(Contact Data, Office365ChangeType ActionType, bool IsSuccess,
                            bool Skip, Exception Exception)>(1));
                        var flow = DecorateWithAction(task);

                        var bFlow = Flow
                            .FromGraph(GraphDsl.Create(innerBuilder =>
                            {
                                // Broadcast hands every tagged element to both filters and
                                // advances only when both have demand, so a slow branch
                                // backpressures the other.
                                var innerBroadcast = innerBuilder
                                    .Add(new Broadcast<(Contact Data, Office365ChangeType ActionType, string _metaName)>(2));
                                var innerMerge = innerBuilder
                                    .Add(new Merge<(Contact Data, Office365ChangeType ActionType, bool IsSuccess,
                                        bool Skip,
                                        Exception Exception)>(2));

                                var filteredSourceDeleted = Flow
                                    .Create<(Contact Data, Office365ChangeType ActionType, string _metaName)>()
                                    .Where(current => current.ActionType == Office365ChangeType.Delete);

                                // Only elements whose ActionType equals the combined Add | Update
                                // value pass. An element matching neither filter produces no
                                // output at all.
                                var filteredSourceNotDeleted = Flow
                                    .Create<(Contact Data, Office365ChangeType ActionType, string _metaName)>()
                                    .Where(current => current.ActionType ==
                                        (Office365ChangeType.Add | Office365ChangeType.Update));

                                var deleteFlow = DeleteContact(task, container);
                                var uploadFlow = UploadFilesToBackup(task, container);

                                // Each branch is wrapped by FlowHelpers.Balancer with
                                // Configuration.ConcurrencySize before it feeds innerMerge.
                                innerBuilder.From(innerBroadcast).Via(filteredSourceDeleted).Via(FlowHelpers
                                    .Balancer(deleteFlow, Configuration.ConcurrencySize)).To(innerMerge);
                                innerBuilder.From(innerBroadcast).Via(filteredSourceNotDeleted).Via(FlowHelpers
                                    .Balancer(uploadFlow, Configuration.ConcurrencySize)).To(innerMerge);

                                return new FlowShape<(Contact Data, Office365ChangeType ActionType, string
                                        _metaName),
                                    (Contact Data, Office365ChangeType ActionType, bool IsSuccess, bool Skip,
                                        Exception Exception)>(
                                    innerBroadcast.In,
                                    innerMerge.Out);
                            }));

                        // Order of stages: pass-through entry, DecorateWithAction tagging, the
                        // delete/upload split, then the pass-through exit.
                        builder.From(broadcast).Via(flow).Via(bFlow).To(merge);
                        return new FlowShape<Contact, (Contact Data, Office365ChangeType ActionType, bool IsSuccess,
                            bool Skip, Exception Exception)>(
                                broadcast.In,
                                merge.Out);
                    }));
        }
    }
}
