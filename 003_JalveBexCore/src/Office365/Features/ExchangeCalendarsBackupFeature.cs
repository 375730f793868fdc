/*
 * Backs up a mailbox account's calendar events as Akka.Streams pipelines and keeps the matching
 * calendar containers on the server in step with the account. BackupIncrementalChangesAsync
 * streams events left unprotected by earlier runs, then the provider's incremental changes. Each
 * event is tagged with an action and a server id. It is then uploaded either through a staged path
 * (metadata batch, stage save, storage, confirmation) or by a direct stream upload, depending on
 * SaveFileToFileSystem. Outcomes pass through exception handling, the shared unprotected/protected
 * dictionaries, counters and a logging sink, and failures are retried from the unprotected
 * dictionary. SynchronizeFlatContainersStructure creates, revives, rebinds or removes containers
 * so they match the calendars the container provider reports.
 */
#nullable enable

using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.Providers;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using MediatR;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using Serilog.Context;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
	/// <summary>
	/// Specializes the base backup feature for Calendar containers and Event items, and passes
	/// WellKnownDriveName.None to the base constructor.
	/// </summary>
	public sealed class ExchangeCalendarsBackupFeature : BackupFeatureBase<Calendar, Event>
	{
		/// <summary>
		/// Kept next to the base's own references: the REST service for metadata, upload, lookup
		/// and delete calls; the event provider for incremental changes and its synchronization
		/// token; the attachment provider for attachments; and the container provider for calendar
		/// changes.
		/// </summary>
		private readonly IPublicSelridorRestService _selridorRestService;
		private readonly IEventProvider _eventProvider;
		private readonly IAttachmentProvider _attachmentProvider;
		private readonly IProviderBase<Calendar> _providerBase;

		public ExchangeCalendarsBackupFeature(ILogger logger,
											  IPublicSelridorRestService selridorRestService,
											  IEventProvider eventProvider,
											  IAttachmentProvider attachmentProvider,
											  IProviderBase<Calendar> providerBase,
											  IMediator mediator,
											  User sourceAccount,
											  IStageProvider stageProvider,
											  IStorageProvider storageProvider,
											  ErrorHandler errorHandler,
											  JalveBex.Core.DTO.Configuration configuration,
											  TransferTimeHandler transferTimeHandler)
																							: base(logger,
																								   selridorRestService,
																								   DTO.Exchange.Enum.WellKnownDriveName.None,
																								   providerBase,
																								   mediator,
																								   sourceAccount,
																								   stageProvider,
																								   storageProvider,
																								   errorHandler,
																								   configuration,
																								   transferTimeHandler)
		{
			this._selridorRestService = selridorRestService;
			this._eventProvider = eventProvider;
			this._attachmentProvider = attachmentProvider;
			this._providerBase = providerBase;
		}

		/// <summary>
		/// Keeps an unprotected event if its Calendar id is blank or missing, or if it equals the
		/// container's external id. An event with no calendar information is therefore offered to
		/// every container. The result is a new dictionary built from the filtered entries.
		/// </summary>
		public override ConcurrentDictionary<string, Event> FilterUnprotectedItemsToBackup(OfficeTaskDetails task, User sourceAccount, ProtectedObjectDetails container)
		{
			return new ConcurrentDictionary<string, Event>(this.UnprotectedItems
															   .Where(uo => String.IsNullOrWhiteSpace(uo.Value.Calendar?.Id) ||
																			uo.Value.Calendar.Id == container.ExternalSourceId));
		}

		private Flow<(Event item, Office365ChangeType changeType, string? externalSourceId), (Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception), NotUsed>
			UploadFilesToBackup(OfficeTaskDetails task,
								ProtectedObjectDetails container,
								User sourceAccount)
		{
			// Broadcast sends every element to both branches, and the complementary filters let it
			// through only one of them, provided SaveFileToFileSystem reads the same in both
			// checks. Both branches end in the same Merge, so outputs can interleave in any order.
			return Flow.FromGraph(GraphDsl.Create(builder =>
			{
				var bCast = builder.Add(new Broadcast<(Event item, Office365ChangeType changeType, string? externalSourceId)>(2));
				var merge = builder.Add(new Merge<(Event item, Office365ChangeType changeType, bool success, bool, Exception exception)>(2));
				builder.From(bCast)
					   .Via(FlowOperations.Where(Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>(), _ => SaveFileToFileSystem))
					   .Via(ExecuteActionOnFileSystem(task, container, sourceAccount))
					   .To(merge);
				builder.From(bCast)
					   .Via(FlowOperations.Where(Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>(), _ => !SaveFileToFileSystem))
					   .Via(BackupEventFlow(task, container, sourceAccount))
					   .To(merge);

				return new FlowShape<(Event item, Office365ChangeType changeType, string? externalSourceId), (Event item, Office365ChangeType changeType, bool success, bool, Exception exception)>
					(bCast.In, merge.Out);
			}));
		}

		/// <summary>
		/// Staged path: non-delete changes go through metadata, stage save, storage and
		/// confirmation, while deletes go straight to DeleteItemFlow. Unknown, which
		/// DecorateEventFlow sets on failure, is not Delete and so takes the upload branch.
		/// </summary>
		private Flow<(Event item, Office365ChangeType changeType, string? externalSourceId), (Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception), NotUsed>
			ExecuteActionOnFileSystem(OfficeTaskDetails task,
									  ProtectedObjectDetails container,
									  User sourceAccount)
		{
			return Flow.FromGraph(GraphDsl.Create(builder =>
			{
				var bCast = builder.Add(new Broadcast<(Event item, Office365ChangeType changeType, string? externalSourceId)>(2));
				var merge = builder.Add(new Merge<(Event item, Office365ChangeType changeType, bool success, bool, Exception exception)>(2));
				builder.From(bCast)
					   .Via(FlowOperations.Where(Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>(), w => w.ChangeType != Office365ChangeType.Delete))
					   .Via(Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>()
								.GroupedWithin(25, TimeSpan.FromSeconds(5))
								.Via(SendMetadataFiles(container, task.CancellationSource.Token))
								.SelectMany(a => a))
					   .Via(SaveFilesToFileSystem(task, sourceAccount))
					   .Via(Flow.Create<(Event Item, Office365ChangeType ChangeType, bool Success, string? ProtectedObjectId, string? TempFileGuid, bool IsSkipped, Exception Exception)>()
								.Select(s => (s.Item, s.ChangeType, (ProtectedObjectDetails)null!, s.Success, s.ProtectedObjectId, s.TempFileGuid, s.IsSkipped, s.Exception)))
					   .Via(StorageFlow<Event>())
					   .Via(Flow.Create<(Event Item, Office365ChangeType ChangeType, ProtectedObjectDetails Container, bool Success, string? ProtectedObjectId, string? TempFileGuid, bool IsSkipped, string? StorageId, bool Stored, Exception Exception)>()
								.GroupedWithin(25, TimeSpan.FromSeconds(5))
								.Via(SendConfirmationSavedFiles<Event>(task.CancellationSource.Token))
								.SelectMany(a => a)
								.Select(((Event Item, Office365ChangeType ChangeType, ProtectedObjectDetails Container, bool Success, bool IsSkipped, Exception Exception) s) => (s.Item, s.ChangeType, s.Success, s.IsSkipped, s.Exception)))
					   .To(merge);
				builder.From(bCast)
					   .Via(FlowOperations.Where(Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>(), w => w.ChangeType == Office365ChangeType.Delete))
					   .Via(DeleteItemFlow(container, task.CancellationSource.Token))
					   .To(merge);

				return new FlowShape<(Event item, Office365ChangeType changeType, string? externalSourceId), (Event item, Office365ChangeType changeType, bool success, bool, Exception exception)>
					(bCast.In, merge.Out);
			}));
		}

		/// <summary>
		/// Deletes one item at a time through RemoveItem. Cancellation exceptions are rethrown so
		/// they fail the whole stream. Any other error is recorded in ErrorHandler and emitted as
		/// an unsuccessful result carrying the exception, so the item lands in the unprotected
		/// dictionary for retry.
		/// </summary>
		private Flow<(Event item, Office365ChangeType changeType, string? externalSourceId), (Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception), NotUsed>
			DeleteItemFlow(ProtectedObjectDetails container, CancellationToken cancellationToken)
		{
			return Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>()
					   .SelectAsync(1, async current =>
					   {
						   try
						   {
							   var success = await this.RemoveItem(current.Item, container, cancellationToken);

							   return (current.Item, current.ChangeType, success, false, (Exception)null!);
						   }
						   catch (SelridorTaskCanceledException)
						   {
							   throw;
						   }
						   catch (OperationCanceledException)
						   {
							   throw;
						   }
						   catch (Exception ex) //something went wrong
						   {
							   this.Logger.ErrorWithSource(ex, "has thrown an exception");
							   this.ErrorHandler.SetError(current.Item.Id!, ex);

							   return (current.Item, current.ChangeType, false, false, ex);
						   }
					   });
		}

		/// <summary>
		/// Handles one batch per call, one batch at a time. Items sharing an Id are deduplicated,
		/// keeping only the newest by LastModifiedDateTime. The older copies are emitted as skipped
		/// with no metadata response, and the kept ones are sent as metadata requests. For example,
		/// A modified at 10:00, A modified at 10:05, and B become requests for A (10:05) and B,
		/// while A (10:00) is emitted as skipped.
		/// </summary>
		private Flow<IEnumerable<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>,
					 List<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId, FileMetadataResponse? FileMetadataResponse, bool isSkipped, Exception exception)>, NotUsed>
			SendMetadataFiles(ProtectedObjectDetails container, CancellationToken cancellationToken)
		{
			return Flow.Create<IEnumerable<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>>()
					   .SelectAsync(1, async current =>
					   {
						   var results = current.ToList();

						   try
						   {
							   var groups = results.GroupBy(i => i.Item.Id)
												   .Select(g =>
												   {
													   // Sorting descending puts the newest copy at index
													   // 0; the range [1..] is empty when an Id occurs only
													   // once.
													   var duplicates = g.OrderByDescending(c => c.Item.LastModifiedDateTime)
																		 .ToArray();

													   return new { Item = duplicates[0], Duplicates = duplicates[1..] };
												   })
												   .ToList();

							   var result = groups.SelectMany(d => d.Duplicates)
												  .Select(d =>
												  {
													  this.Logger.Warning("Skip send metadata for duplicate {item}", d.Item.Id);

													  return (d.Item, d.ChangeType, d.ExternalSourceId, FileMetadataResponse: (FileMetadataResponse?)null, isSkipped: true, exception: (Exception)null!);
												  })
												  .ToList();

							   results = groups.Select(c => c.Item).ToList();

							   // Grouping made every Id unique, so ToDictionary cannot fail on a
							   // duplicate key here. A response whose ExternalSourceId is not in
							   // this map throws KeyNotFoundException, which marks the whole batch
							   // invalid below.
							   var itemsDict = results.ToDictionary(i => i.Item.Id!);

							   // Each request is named "{Id}.json" and placed under the
							   // container's Guid. Its modified time is the event's UTC
							   // LastModifiedDateTime as Unix milliseconds, and a null
							   // LastModifiedDateTime throws, which lands in the catch.
							   var metedatasRequest = results.Select(item => new FileMetadataRequest(
									   backupId: item.Item.Id!,
									   name: $"{item.Item.Id}.json",
									   parentGuid: container.Guid,
									   type: ItemType.Value,
									   path: String.Empty,
									   lastModifiedTime: new DateTimeOffset(item.Item.LastModifiedDateTime!.Value.UtcDateTime).ToUnixTimeMilliseconds(),
									   metadata: CreateMetadata(item.Item)));

							   // Responses are matched back to their source item by
							   // ExternalSourceId, so the order in which the service returns them
							   // does not matter.
							   await foreach (var fileMetadata in this._selridorRestService.SendMetadataFilesAsync(metedatasRequest, cancellationToken))
							   {
								   var source = itemsDict[fileMetadata.ExternalSourceId!];

								   result.Add((source.Item, source.ChangeType, source.ExternalSourceId, fileMetadata, false, null!));
							   }

							   return result;
						   }
						   catch (ServerException)
						   {
							   throw;
						   }
						   catch (SelridorTaskCanceledException)
						   {
							   throw;
						   }
						   catch (Exception ex) //something went wrong
						   {
							   // Once deduplication has run, results holds only the kept items, so
							   // skipped duplicates get no error entry, and the entries already
							   // built for them are not returned. A failure before deduplication
							   // marks the whole batch. Every affected item gets an invalid
							   // metadata response, which makes SaveFilesToFileSystem pass it
							   // through as unsuccessful.
							   if (ex is NullReferenceException)
								   this.Logger.ErrorWithSource(ex, "has thrown an exception for object: {@fileMetadata}", current);
							   else
								   this.Logger.ErrorWithSource(ex, "has thrown an exception");

							   var exception = new CannotCreateMetadataException(ex);
							   var invalidResults = new List<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId, FileMetadataResponse? FileMetadataResponse, bool isSkipped, Exception exception)>();

							   foreach (var item in results)
							   {
								   this.ErrorHandler.SetError(item.Item.Id!, exception);
								   invalidResults.Add((item.Item, item.ChangeType, item.ExternalSourceId, new FileMetadataResponse() { IsValid = false }, isSkipped: false, exception));
							   }

							   return invalidResults;
						   }
					   });
		}

		/// <summary>
		/// Builds the stored metadata: subject, whether any recurrence exists, and start and end as
		/// Unix milliseconds. RemoveItem later reads this back to fill in the subject and start
		/// date of deleted events for the audit log.
		/// </summary>
		private CalendarEventMetadata CreateMetadata(Microsoft.Graph.Event ev)
		{
			return new CalendarEventMetadata()
			{
				Subject = ev.Subject,
				Recurrence = ev.Recurrence != null,
				Start = ev.Start.ToDateTimeOffset().ToUnixTimeMilliseconds(),
				End = ev.End.ToDateTimeOffset().ToUnixTimeMilliseconds()
			};
		}

		private Flow<(Event item, Office365ChangeType changeType, string externalSourceId, FileMetadataResponse? FileMetadataResponse, bool isSkipped, Exception exception),
					 (Event item, Office365ChangeType changeType, bool success, string? protectedObjectId, string? tempFileGuid, bool isSkipped, Exception exception), NotUsed>
			SaveFilesToFileSystem(OfficeTaskDetails task, User sourceAccount)
		{
			// Writes one event into the stage, one at a time, using the metadata response from
			// SendMetadataFiles. Its result supplies the protected object and temp file Guids that
			// StorageFlow and the confirmation step need.
			return Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId, FileMetadataResponse? FileMetadataResponse, bool IsSkipped, Exception exception)>()
					   .SelectAsync(1, async data =>
					   {
						   try
						   {
							   //send invalide metadata
							   if (data.FileMetadataResponse != null && !data.FileMetadataResponse.IsValid || data.IsSkipped)
								   return (data.Item, data.ChangeType, false, null!, null!, data.IsSkipped, data.exception);

							   // Attachments are fetched fresh from the provider into a new
							   // collection so they are serialized together with the event.
							   data.Item.Attachments = new EventAttachmentsCollectionPage();

							   await foreach (var attachment in this._attachmentProvider.GetChildrenAsync(sourceAccount.Id!, data.Item.Id!))
								   data.Item.Attachments.Add(attachment);

							   var content = JsonConvert.SerializeObject(data.Item);
							   var data2Send = Encoding.UTF8.GetBytes(content);
							   // The UTF-8 byte count of the JSON is stored in AdditionalData
							   // under "size" for reporting, so it counts bytes, not characters.
							   data.Item.AdditionalData["size"] = (long)data2Send.Length; //store item size for report purposes

							   // A zero-length payload uses Stream.Null rather than a
							   // MemoryStream; both report a Length of 0 for the counters below.
							   await using (Stream stream = data2Send.Length > 0 ? new MemoryStream(data2Send) : Stream.Null)
							   {
								   await this.StageProvider.SaveAsync(stream, data.FileMetadataResponse!);

								   // The stream's length is added to the running backup size and
								   // published as a delta, so both grow by the byte count of each
								   // saved event.
								   this._backupSize.AddAndGet(stream.Length);

								   //publish diagnostic data
								   await this.Mediator.Publish(
											   new DiagnosticData(task.Guid,
																  task.FeatureId,
																  null,
																  new DeltaCounter(null, stream.Length),
																  null,
																  TaskStateType.RUNNING),
											   task.CancellationSource.Token);

								   return (data.Item, data.ChangeType, true, data.FileMetadataResponse!.ProtectedObjectGuid, data.FileMetadataResponse!.TempGuid, data.IsSkipped, data.exception);
							   }
						   }
						   catch (ServiceException ex) when (ex.IsMatch("ErrorItemNotFound"))
						   {
							   this.Logger.WarningWithSource("item {item} is skip by {errorCode}", data.Item.Id!, ex.Error.Code);

							   return (data.Item, data.ChangeType, false, data.FileMetadataResponse?.ProtectedObjectGuid, data.FileMetadataResponse?.TempGuid, data.IsSkipped, ex);
						   }
						   catch (Office365.Providers.StageProviders.InvalidFileSizeException ex)
						   {
							   this.Logger.Error("Files size don't match. File details: Name={dataEventId}.json, TempGuid={dataMetadataResponseTempFileName}, Id={dataEventId}", data.Item.Id, data.FileMetadataResponse.TempGuid, data.Item.Id);
							   this.ErrorHandler.SetError(data.Item.Id!, ex);

							   return (data.Item, data.ChangeType, false, data.FileMetadataResponse?.ProtectedObjectGuid, data.FileMetadataResponse?.TempGuid, data.IsSkipped, ex);
						   }
						   catch (DeviceOutOfSpaceException)
						   {
							   throw;
						   }
						   catch (Exception ex) //something went wrong
						   {
							   this.Logger.ErrorWithSource(ex, "has thrown an exception");
							   this.ErrorHandler.SetError(data.Item.Id!, ex);

							   return (data.Item, data.ChangeType, false, data.FileMetadataResponse?.ProtectedObjectGuid, data.FileMetadataResponse?.TempGuid, data.IsSkipped, ex);
						   }
					   });
		}

		/// <summary>
		/// Direct upload path used when SaveFileToFileSystem is false. Balance and Merge each have
		/// a single port, so all items run through one lane and SelectAsync(1) handles them one at
		/// a time.
		/// </summary>
		internal Flow<(Event item, Office365ChangeType changeType, string? externalSourceId), (Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception), NotUsed>
			BackupEventFlow(OfficeTaskDetails task, ProtectedObjectDetails container, User sourceAccount)
		{
			return Flow.FromGraph(GraphDsl.Create(builder =>
			{
				var balancer = builder.Add(new Balance<(Event item, Office365ChangeType changeType, string? externalSourceId)>(1));
				var merge = builder.Add(new Merge<(Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception)>(1));
				var backupFlow = Flow.Create<(Event Item, Office365ChangeType ChangeType, string? ExternalSourceId)>()
									 .SelectAsync(1, async current =>
									 {
										 bool success = false;
										 Exception? exception = null;

										 try
										 {
											 switch (current.ChangeType)
											 {
												 case Office365ChangeType.Add:
												 {
													 // HasAttachments.Value throws when the flag is null.
													 // That exception is caught below and counts as a
													 // failure for the item.
													 if (current.Item.HasAttachments.Value)
													 {
														 current.Item.Attachments = new EventAttachmentsCollectionPage();

														 await foreach (var attachment in this._attachmentProvider.GetChildrenAsync(sourceAccount.Id!, current.Item.Id))
															 current.Item.Attachments.Add(attachment);
													 }

													 var content = JsonConvert.SerializeObject(current.Item);
													 var data = Encoding.UTF8.GetBytes(content);

													 await using MemoryStream ms = new MemoryStream(data);

                            // The element's location is the container's Path, a slash, then its
                            // Name, and the serialized byte length is passed alongside. For
                            // example, Path "/x" and Name "Work" give "/x/Work".
                            var element = current.Item.ToElement(container.Path + "/" + container.Name, data.Length);
                            
                                                     // The upload counts as successful only when the
                                                     // response carries a non-null Content.Elements; a
                                                     // null response or content gives false without an
                                                     // exception.
                                                     success = (await this._selridorRestService.PutStreamAsync<ElementResponse>
													 (task.UserSettings.User!.Guid,
													  element,
													  ms, task.CancellationSource.Token))?.Content?.Elements != null;

													  // Attachments are dropped after a successful put. If
													  // the put throws, this line is skipped and they stay
													  // on the item.
													  current.Item.Attachments = null;

													 break;
												 }
												 case Office365ChangeType.Delete:
													 success = await this.RemoveItem(current.Item, container, task.CancellationSource.Token);
													 break;

												 // Unknown, set by DecorateEventFlow on failure, ends
												 // here; the ArgumentException is caught below,
												 // recorded in ErrorHandler, and the item becomes
												 // unprotected.
												 default:
													 throw new ArgumentException("Invalid action Action");
											 }
										 }
										 catch (ServiceException ex) when (ex.IsMatch("ErrorItemNotFound"))
										 {
											 this.Logger.WarningWithSource("item {item} is skip by {errorCode}", current.Item.Id!, ex.Error.Code);

											 exception = ex;
										 }
										 catch (OperationCanceledException)
										 {
											 throw;
										 }
										 catch (Exception ex) //something went wrong
										 {
											 // A TaskCanceledException wrapped inside another
											 // exception is unwrapped and rethrown, so a cancelled
											 // task fails the stream instead of being logged as an
											 // item error.
											 if (ex.InnerException != null && ex.InnerException.GetType() == typeof(TaskCanceledException))
												 throw ex.InnerException;

											 this.Logger.ErrorWithSource(ex, "has thrown an exception");
											 this.ErrorHandler.SetError(current.Item.Id!, ex);

											 exception = ex;
										 }
										 finally
										 {
											 //ensure basic information to generate report
											 if (!success && (current.Item.Calendar is null))
												 current.Item.Calendar = new Calendar()
												 {
													 Id = container.ExternalSourceId
												 };
										 }

										 // exception is null when the switch completed without
										 // throwing.
										 return (current.Item, current.ChangeType, success, false, exception!);
									 });

				builder.From(balancer.Out(0)).Via(backupFlow).To(merge);

				return new FlowShape<(Event item, Office365ChangeType changeType, string? externalSourceId), (Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception)>
					(balancer.In, merge.Out);
			}));
		}

		/// <summary>
		/// Finds the server objects stored under the event's id and deletes the single one not
		/// already deleted. SingleOrDefault throws if more than one is not deleted, and the
		/// caller's catch turns that into a failed item.
		/// </summary>
		private async Task<bool> RemoveItem(Event @event, ProtectedObjectDetails container, CancellationToken cancellationToken)
		{
			var items = await this._selridorRestService.GetProtectedObjectsByExternalIdAsync(@event.Id!, cancellationToken);

			if (items.Count == 0)
			{
				this.Logger.WarningWithSource("Object for deleting was not found on server");

				return true; //we're doing this to remove the item from attempts buffer
			}

			var contact = items.SingleOrDefault(w => !w.Deleted);

			if (contact is null)
			{
				this.Logger.WarningWithSource("Object for deleting was not found on server");

				return true; //we're doing this to remove the item from attempts buffer
			}

			// Copies the subject and start date from the last stored version's metadata onto the
			// event. A deleted event arrives without them, and AddToAuditLog reads "StartDate" and
			// Subject for its line.
			if (!String.IsNullOrEmpty(contact.LastVersion.Metadata?.Value))
			{
				var m = JsonConvert.DeserializeObject<CalendarEventMetadata>(contact.LastVersion.Metadata.Value);
				@event.AdditionalData ??= new Dictionary<string, object>();
				@event.AdditionalData["StartDate"] = DateTimeOffset.FromUnixTimeMilliseconds(m.Start);
				@event.Subject = m.Subject;
			}

			// The result of the delete call decides whether the item counts as removed.
			return this._selridorRestService.DeleteProtectedObject(contact.Guid);
		}

		internal override async Task BackupIncrementalChangesAsync(OfficeTaskDetails task,
														   ProtectedObjectDetails container,
														   SynchronizationToken localToken,
														   User sourceAccount,
														   ConcurrentDictionary<string, Event> unprotectedItems,
														   ConcurrentDictionary<string, Event> protectedItems)
		{
			using ActorSystem system = ActorSystem.Create("system", this.ActorConfiguration);
			using ActorMaterializer materializer = system.Materializer();
			// Previously unprotected events come first, then the provider's incremental changes;
			// ToEnumerable turns the async sequence into a blocking one for Source.From. Removed
			// items always pass the filter. Other events pass only if their Type is set and is not
			// Occurrence, so single occurrences of a recurring series are not backed up on their
			// own.
			var backupSource = Source.From(unprotectedItems.Values)
								 .Concat(Source.From(this._eventProvider.GetIncrementalChangesAsync(sourceAccount.Id!,
																								container.ExternalSourceId,
																								localSynchronizationToken: localToken,
																								cancellationToken: task.CancellationSource.Token)
																	 .ToEnumerable()))
								 .Where(current => this.IsItemRemoved(current) || (current.Type.HasValue && current.Type != EventType.Occurrence))
								 .Named("backupSource");
			var preBackupFlow = this.PreBackupFlow();
			var decoratorFlow = this.DecorateEventFlow(task);
			var backupFlow = this.UploadFilesToBackup(task, container, sourceAccount);
			var exceptionFlow = this.ExceptionFlow();
			var unprotectedItemsFlow = this.UnprotectedItemsFlow(unprotectedItems, protectedItems);
			var postBackupFlow = this.PostBackupFlow(task);
			var backupSink = this.BackupSink(task.UserSettings.User.Email!);
			var reBackupSink = this.ReBackupSink(task);

			// Balancer runs ConcurrencySize copies of the upload flow in parallel. The stages are
			// ordered so that exceptions become skip flags before UnprotectedItemsFlow decides
			// whether an item is protected, and counters run before the sink logs the result.
			await backupSource.Via(preBackupFlow)
							.Via(decoratorFlow)
							.Via(FlowHelpers.Balancer(backupFlow, this.Configuration.ConcurrencySize))
							.Via(exceptionFlow)
							.Via(unprotectedItemsFlow)
							.Via(postBackupFlow)
							.RunWith(backupSink, materializer);
			// The first check stops the byte counter before it could wrap past 255, and the
			// increment then caps passes at Retries. For example, with Retries = 3, passes 1 to 3
			// run, and the fourth check (4 > 3) ends the loop; it also ends as soon as
			// unprotectedItems is empty. Retry passes skip PreBackupFlow, so items are not counted
			// twice, and they run one upload flow without the balancer.
			byte retryNr = 0;
			while (retryNr < byte.MaxValue && ++retryNr <= this.Configuration.Retries && unprotectedItems.Any())
			{
				await Source.From(unprotectedItems.Values).Via(decoratorFlow)
							.Via(backupFlow)
							.Via(exceptionFlow)
							.Via(unprotectedItemsFlow)
							.Via(postBackupFlow)
							.RunWith(reBackupSink, materializer);
			}

			// Items still unprotected after all retries are logged to the audit as "Failed" and
			// counted as failed. Their action comes from the "Action" entry UnprotectedItemsFlow
			// stores, or Unknown when that entry is absent.
			foreach (var (_, Event) in unprotectedItems)
			{
				var action = Event.AdditionalData.ContainsKey("Action") ? (Office365ChangeType)Event.AdditionalData["Action"] : Office365ChangeType.Unknown;

				this.AddToAuditLog(Event, task.UserSettings.User.Email, "Failed", action);

				await this.Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId, new Counter(failedItems: 1), null, null, TaskStateType.RUNNING), task.CancellationSource.Token);
			}

			// The provider's synchronization token is saved only after the main pass and every
			// retry pass have finished.
			this.TrySetLocalSynchronizationToken(container.ExternalSourceId, this._eventProvider.SynchronizationToken);
		}

		/// <summary>
		/// Counts every item that enters from the main source exactly once; retry passes do not go
		/// through this flow.
		/// </summary>
		private Flow<Event, Event, NotUsed> PreBackupFlow()
		{
			return Flow.Create<Event>()
					   .Select(current =>
					   {
						   this._totalItemsCount.IncrementAndGet();

						   return current;
					   });
		}

		/// <summary>
		/// An item flagged both skipped and successful increments both counters. For a success, its
		/// ErrorHandler entry is cleared and a success count is published. The Publish task is not
		/// awaited, so the element moves on without waiting for it.
		/// </summary>
		private Flow<(Event item, Office365ChangeType changeType, bool success, bool isSkipped), (Event item, Office365ChangeType changeType, bool success, bool isSkipped), NotUsed>
			PostBackupFlow(OfficeTaskDetails task)
		{
			return Flow.Create<(Event item, Office365ChangeType changeType, bool success, bool isSkipped)>()
					   .Select(current =>
					   {
						   if (current.isSkipped)
							   this._totalSkippedItemsCount.IncrementAndGet();

						   if (current.success)
						   {
							   this._successItemsCount.IncrementAndGet();
							   this.ErrorHandler.ClearError(current.item.Id!);

							   this.Mediator.Publish(new DiagnosticData(task.Guid,
																	   task.FeatureId,
																	   new Counter(successItems: 1),
																	   new DeltaCounter(successItems: 1),
																	   null,
																	   TaskStateType.RUNNING),
													task.CancellationSource.Token);
						   }

						   return (current.item, current.changeType, current.success, current.isSkipped);
					   });
		}

		/// <summary>
		/// Tags each event with Delete when IsItemRemoved says so and Add otherwise, plus the Guid
		/// of the last server object found under its id, or null if there is none. On any error
		/// other than cancellation the event is emitted as Unknown with a null id; DeleteItemFlow
		/// is never chosen for Unknown.
		/// </summary>
		private Flow<Event, (Event item, Office365ChangeType changeType, string? externalSourceId), NotUsed> DecorateEventFlow(OfficeTaskDetails task)
		{
			return Flow.Create<Event>()
					   .SelectAsync(1, async @event =>
					   {
						   try
						   {
							   var action = this.IsItemRemoved(@event) ? Office365ChangeType.Delete : Office365ChangeType.Add;
							   var externalSourceId = (await this.GetAllItemsByExternalSourceIdAsync(@event.Id!, task.CancellationSource.Token).ToListAsync())?.LastOrDefault()?.Guid;

							   return (@event, action, externalSourceId);
						   }
						   catch (SelridorTaskCanceledException)
						   {
							   throw;
						   }
						   catch (Exception ex) //something went wrong
						   {
							   this.Logger.ErrorWithSource(ex, "has thrown an exception");
							   this.ErrorHandler.SetError(@event.Id!, ex);

							   return (@event, Office365ChangeType.Unknown, null)!;
						   }
					   });
		}

		/// <summary>
		/// Keeps the shared dictionaries in step with outcomes. An item that is skipped or
		/// successful moves from unprotected to protected, with a null placeholder value. It is
		/// only added to protected when it was actually removed from unprotected, so a fresh
		/// incremental change that succeeds is not added. A failed item is stamped with the current
		/// Unix milliseconds under UnprotectedAtKey and its action under "Action". It is then
		/// stored in unprotected, which feeds the retry loop and the final failure report, and
		/// dropped from protected.
		/// </summary>
		private Flow<(Event item, Office365ChangeType changeType, bool success, bool isSkipped), (Event item, Office365ChangeType changeType, bool success, bool isSkipped), NotUsed>
			UnprotectedItemsFlow(ConcurrentDictionary<string, Event> unprotectedItems, ConcurrentDictionary<string, Event> protectedItems)
		{
			return Flow.Create<(Event item, Office365ChangeType changeType, bool success, bool isSkipped)>()
					   .Select(current =>
					   {
						   if (current.isSkipped)
						   {
							   if (unprotectedItems.TryRemove(current.item.Id!, out _))
								   protectedItems.TryAdd(current.item.Id!, null!);

							   return current; //item is protected
						   }

						   if (current.success)
						   {
							   if (unprotectedItems.TryRemove(current.item.Id!, out _))
								   protectedItems.TryAdd(current.item.Id!, null!);

							   return current; //item is protected
						   }

						   current.item.AdditionalData ??= new Dictionary<string, object>();
						   current.item.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
						   current.item.AdditionalData["Action"] = current.changeType;

						   unprotectedItems[current.item.Id!] = current.item;
						   protectedItems.TryRemove(current.item.Id!, out _);

						   return current;
					   });
		}

		/// <summary>
		/// Drops the exception from the tuple. A Graph ServiceException with status NotFound marks
		/// the item as skipped, which UnprotectedItemsFlow then treats as protected. Any other
		/// exception leaves the skip flag as it was.
		/// </summary>
		private Flow<(Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception),
					 (Event item, Office365ChangeType changeType, bool success, bool isSkipped), NotUsed>
			ExceptionFlow()
		{
			return Flow.Create<(Event item, Office365ChangeType changeType, bool success, bool isSkipped, Exception exception)>()
					   .SelectAsync(1, async current =>
					   {
						   var item = current.item;
						   var action = current.changeType;
						   var succeed = current.success;
						   var isSkipped = current.exception is Microsoft.Graph.ServiceException se && se.StatusCode == HttpStatusCode.NotFound ? true : current.isSkipped;

						   return (item, action, succeed, isSkipped);
					   });
		}

		/// <summary>
		/// Sink for the main pass: completed items get an info line and an audit entry, and skipped
		/// items a warning and an audit entry. The rest are logged as "in queue" because they wait
		/// in the unprotected dictionary for a retry pass.
		/// </summary>
		internal Sink<(Event item, Office365ChangeType changeType, bool success, bool isSkipped), Task> BackupSink(string userAccountEmail)
		{
			return Sink.ForEach<(Event item, Office365ChangeType changeType, bool success, bool isSkipped)>(current =>
					   {
						   if (current.success)
						   {
							   this.Logger.Information("{@itemType} '{@versionGuid}', action '{@action}', status 'completed'", this.ItemType.Value, current.item.Id, current.changeType);
							   this.AddToAuditLog(current.item, userAccountEmail, "Completed", current.changeType);
						   }
						   else if (current.isSkipped)
						   {
							   this.Logger.Warning("{@itemType} '{@versionGuid}', action '{@action}', status 'skipped'", this.ItemType.Value, current.item.Id, current.changeType);
							   this.AddToAuditLog(current.item, userAccountEmail, null!, current.changeType, current.isSkipped);
						   }
						   else
						   {
							   this.Logger.Warning("{@itemType} '{@versionGuid}', action '{@action}', status 'in queue'", this.ItemType.Value, current.item.Id, current.changeType);
						   }
					   });
		}

		private void AddToAuditLog(Event evn, string userAccountEmail, string status, Office365ChangeType action, bool skipped = false)
		{
			// For Delete, the text is empty when AdditionalData is null; otherwise it is the
			// stored "StartDate" when that key exists. Every other case, including a Delete
			// without "StartDate", uses the event's Start converted to local time, or empty. A tab
			// and the subject, or "<empty subject>", follow.
			string objectInfo = $"{(action == Office365ChangeType.Delete && evn.AdditionalData is null ? string.Empty : (action == Office365ChangeType.Delete && evn.AdditionalData!.TryGetValue("StartDate", out var r)) ? (r?.ToString() ?? string.Empty) : (evn.Start is null ? string.Empty : evn.Start.ToDateTimeOffset().ToLocalTime().ToString()))}\t{(String.IsNullOrEmpty(evn.Subject) ? "<empty subject>" : evn.Subject)}";
			// Delete always shows the enum name, even when skipped. Otherwise a skip shows
			// "Skipped", and everything else shows "Backup" plus the status, for example "Backup
			// Completed" or, from the final failure loop, "Backup Failed".
			string operation = (action == Office365ChangeType.Delete ? action.ToString() : skipped ? "Skipped" : $"Backup {status}");
			this.Logger.Information("\t{operation}\t{account}\t{type}\t{@object}", operation, userAccountEmail, "Event", objectInfo);
		}

		/// <summary>
		/// Sink for retry passes. Its log lines carry deleteVersionAction for Delete and
		/// restoreVersionAction for every other change type in place of the change type itself.
		/// Items still failing are logged as errors and get no audit entry here; the final loop
		/// after the retries writes theirs.
		/// </summary>
		internal Sink<(Event item, Office365ChangeType changeType, bool success, bool isSkipped), Task> ReBackupSink(OfficeTaskDetails task)
		{
			const Office365ChangeType deleteVersionAction = (Office365ChangeType)512;
			const Office365ChangeType restoreVersionAction = (Office365ChangeType)128;

			return Sink.ForEach<(Event item, Office365ChangeType changeType, bool success, bool isSkipped)>(current =>
					   {
						   if (current.success)
						   {
							   this.Logger.Information("{@itemType} '{@versionGuid}', action '{@action}', status 'completed'", this.ItemType.Value, current.item.Id, current.changeType == Office365ChangeType.Delete ? deleteVersionAction : restoreVersionAction);
							   this.AddToAuditLog(current.item, task.UserSettings.User.Email, "Completed", current.changeType);
						   }
						   else if (current.isSkipped)
						   {
							   this.Logger.Error("{@itemType} '{@versionGuid}', action '{@action}', status 'skipped'", this.ItemType.Value, current.item.Id, current.changeType == Office365ChangeType.Delete ? deleteVersionAction : restoreVersionAction);
							   this.AddToAuditLog(current.item, task.UserSettings.User.Email, null!, current.changeType, current.isSkipped);
						   }
						   else
						   {
							   this.Logger.Error("{@itemType} '{@versionGuid}', action '{@action}', status 'failed'", this.ItemType.Value, current.item.Id, current.changeType == Office365ChangeType.Delete ? deleteVersionAction : restoreVersionAction);
						   }
					   });
		}

		internal override async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeFlatContainersStructure(OfficeTaskDetails task,
																			IReadOnlyCollection<ProtectedObjectDetails> synchronizedContainers,
																			User sourceAccount,
																			SynchronizationToken? synchronizationToken = null)
		{
			var templatePayload = new Dictionary<string, object>()
			{
				["userMail"] = sourceAccount.Mail!
			};

			// With ForceFullBackup only the root container (path "/" plus CloudName, name
			// FeatureName) is kept, otherwise all synchronized containers. First throws if no root
			// container is present.
			var stored = new LockingList<ProtectedObjectDetails>(
				task.Options.ForceFullBackup
					? synchronizedContainers.Where(c => c.Path == $"/{CloudName.Value}" && c.Name == FeatureName.Value)
					: synchronizedContainers);
			var backupStruture = stored.First(po => po.Path == $"/{CloudName.Value}" && po.Name == FeatureName.Value);
			// Starts with the external ids of all stored containers not marked deleted, except the
			// root's. Each calendar the provider reports is removed from this set, and whatever
			// remains is deleted at the end. Under ForceFullBackup only the root is stored, so the
			// set starts empty and nothing is removed.
			var staleExternalSourceIds = new HashSet<string?>(stored.Where(c => !c.Deleted).Select(c => c.ExternalSourceId));

			staleExternalSourceIds.Remove(backupStruture.ExternalSourceId);

			var current = Office365ChangeType.None;
			// The full change list is loaded before the loop so its count can be published as the
			// container total.
			var containers = await this._providerBase.GetIncrementalChangesAsync(sourceAccount.Id!,
																				 null,
																				 templatePayload,
																				 synchronizationToken,
																				 task.CancellationSource.Token)
															 .ToListAsync();

			await this.Mediator.Publish(new DiagnosticData(task.Guid,
														   task.FeatureId,
														   null,
														   null,
														   new TotalCounter(totalContainers: containers.Count()),
														   TaskStateType.RUNNING),
										task.CancellationSource.Token);

			foreach (var container in containers)
			{
				if (container is null)
				{
					this.Logger.ErrorWithSource("Microsoft.Graph has returned a null instead of a Calendar instance");

					continue;
				}

				// Counted here for every non-null calendar; decremented again below when the
				// container turns out unchanged.
				this._totalContainersCount.IncrementAndGet();

				staleExternalSourceIds.Remove(container.Id!);

				var matchingSources = stored
					.Where(c => c.ExternalSourceId == container.Id)
					.ToImmutableArray();

				ProtectedObjectDetails? result = null;
				try
				{
					// Decides what to do with the calendar. A full backup always creates a new
					// container. A stored container with the same external id and the same name is
					// kept if it is live, or revived through UpdateContainer if it is deleted. A
					// name change removes the live matches and creates a fresh container. With no
					// external-id match, a stored container with the same name is rebound to the
					// new id; if none exists, a new one is created.
					if (task.Options.ForceFullBackup)
					{
						result = this.CreateContainer(task, backupStruture, container.Name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), container.Id);
						stored.Add(result);
						current = Office365ChangeType.Add;
					}
					else if (matchingSources.Any())
					{
						result = matchingSources.FirstOrDefault(v => v.Name == container.Name);
						if (result == null)
						{
							foreach (var removedSource in matchingSources.Where(v => !v.Deleted))
								await this.RemoveContainerAsync(task, removedSource, CancellationToken.None);
							result = this.CreateContainer(task, backupStruture, container.Name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), container.Id);
							stored.Add(result);
							current = Office365ChangeType.Add;
						}
						else if (result.Deleted)
						{
							foreach (var removedSource in matchingSources.Where(v => !v.Deleted))
								await this.RemoveContainerAsync(task, removedSource, CancellationToken.None);

							// The deleted entry is swapped in stored for the container
							// UpdateContainer returns, so later lookups see the updated one.
							stored.Remove(result);

							result = this.UpdateContainer(task, result.Guid, false, container.Id);
							stored.Add(result);

							current = Office365ChangeType.Update;
						}
						else
						{
							current = Office365ChangeType.None;
						}
					}
					else
					{
						result = stored.FirstOrDefault(v => v.Name == container.Name);
						if (result == null)
						{
							result = this.CreateContainer(task, backupStruture, container.Name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), container.Id);
							stored.Add(result);
							current = Office365ChangeType.Add;
						}
						else
						{
							// The rebound container's old external id is taken out of the stale
							// set so the final loop does not delete the container that was just
							// reused.
							staleExternalSourceIds.Remove(result.ExternalSourceId);
							result = this.UpdateContainer(task, result.Guid, false, container.Id);
							current = Office365ChangeType.Update;
						}
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex) //something went wrong
				{
					this.Logger.ErrorWithSource(ex, "has thrown an exception");
					result = null;
				}
				finally
				{
					// The global synchronization token is taken from the container provider after
					// each calendar, whether or not handling it succeeded.
					this.TrySetGlobalSynchronizationToken(this._providerBase.SynchronizationToken);
				}

				// The yield sits outside the try because C# does not allow yield return inside a
				// try block that has a catch clause. Unchanged containers are still yielded to the
				// caller but are not counted as processed.
				if (result != null)
				{
					this.Logger.Information("{@containerType} '{@cloudContainerId}', action '{@action}', status 'succeeded'", this.ContainerType.Value, container.Id!, current);

					if (current == Office365ChangeType.None)
						this._totalContainersCount.DecrementAndGet();
					else
					{
						await this.Mediator.Publish(
							new DiagnosticData(task.Guid,
											   task.FeatureId,
											   new Counter(processedContainers: 1),
											   null,
											   null,
											   TaskStateType.RUNNING),
							task.CancellationSource.Token);

						this._successContainersCount.IncrementAndGet();
					}

					yield return result;
				}
				else
				{
					this.Logger.Error("{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'", this.ContainerType.Value, container.Id, current);
				}
			}

			foreach (var staleExternalSourceId in staleExternalSourceIds)
			{
				// Removes the first stored container that still carries the stale external id, and
				// logs success or failure according to the bool RemoveContainerAsync returns.
				if (await this.RemoveContainerAsync(task, stored.First(c => c.ExternalSourceId == staleExternalSourceId), CancellationToken.None))
					this.Logger.Information("{@containerType} '{@cloudContainerId}', action '{@action}', status 'succeeded'", this.ContainerType.Value, staleExternalSourceId, Office365ChangeType.Delete);
				else
					this.Logger.Error("{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'", this.ContainerType.Value, staleExternalSourceId, Office365ChangeType.Delete);
			}
		}

		/// <summary>
		/// Each getter builds a new Lazy on every read, but the values are constant. FeatureName
		/// together with CloudName identifies the root container in
		/// SynchronizeFlatContainersStructure.
		/// </summary>
		internal override Lazy<FileType> ContainerType => new Lazy<FileType>(FileType.DIRECTORY);
		internal override Lazy<String> FeatureName => new Lazy<String>("calendars");
		internal override Lazy<FileType> ItemType => new Lazy<FileType>(FileType.OFFICE365_CALENDAR_EVENT);
	}
}
