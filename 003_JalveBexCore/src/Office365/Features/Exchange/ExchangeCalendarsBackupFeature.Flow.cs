using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange;

/// <summary>
/// The run of the calendars backup and the steps of it that no other part of the class holds: the
/// feature's top container, the calendars' containers (<see cref="SynchronizeFlatContainersStructureAsync"/>),
/// and the events of each calendar that changed since the last run, a series with its occurrences,
/// through the metadata, staging and confirmation steps (<see cref="UploadFilesToBackup"/>).
/// </summary>
public sealed partial class ExchangeCalendarsBackupFeature
{
    /// <summary>
    /// Each calendar with changes (or with events earlier runs could not back up) gives its changed
    /// events; each counts when it is read, a series' occurrences when they are listed. The token of
    /// each calendar is kept for the next run.
    /// </summary>
    public override async Task StartFlow(ICloudTask task)
    {
        var cancellationToken = task.CancellationSource.Token;

        var rootId = await _providerBase.GetRootIdAsync(SourceAccount.Id, null, cancellationToken);
        var root = await RestoreContainerAsync(task, FeatureName, rootId);
        WorkingContainers = new LockingList<ProtectedObjectDetails>(
            await GetSynchronizedContainersAsync(root, cancellationToken).ToListAsync(cancellationToken));

        var calendars = await SynchronizeFlatContainersStructureAsync(task, SourceAccount, WorkingContainers.ToList(),
            GetGlobalSynchronizationTokenOrEmpty()).ToListAsync(cancellationToken);

        var masterEvents = new ConcurrentDictionary<string, Event>();
        await Source.From(calendars.Where(c => !c.Deleted))
            .Via(HasChangesFlow(task, _cloudRestService, calendars, SourceAccount))
            .Via(GetItemsFlow(task, SourceAccount))
            .SelectAsync(1, current => ProcessMasterItemsFlow(current, masterEvents, SourceAccount, task))
            .SelectMany(items => items)
            .Select(current => (current.Item1, current.Item2, current.Item2.IsRemoved() ? Office365ChangeType.Delete : Office365ChangeType.Update,
                current.Item3, current.Item2.ChangeKey, false))
            .Via(UploadFilesToBackup(task, SourceAccount, masterEvents))
            .Via(ExceptionFlow())
            .RunForeach(current =>
            {
                if (current.contentIsUploaded)
                {
                    Logger.Information("{ItemType} '{Id}', action '{Action}', status 'completed'", ItemType, current.driveItem.Id, current.changeType);
                    _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulObjects: 1));
                    ErrorHandler.ClearError(current.driveItem.Id);
                }
                else if (current.skipContainerDeleteCompletion)
                {
                    Logger.Warning("{ItemType} '{Id}', action '{Action}', status 'skipped'", ItemType, current.driveItem.Id, current.changeType);
                    _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: 1));
                }
                else
                {
                    Logger.Warning("{ItemType} '{Id}', action '{Action}', status 'in queue'", ItemType, current.driveItem.Id, current.changeType);
                }

                TrackUnprotectedItem(current.driveItem, current.contentIsUploaded || current.skipContainerDeleteCompletion);
            }, ActorMaterializer);
    }

    /// <summary>
    /// The events of the calendar that earlier runs could not back up, then its changes since its
    /// token (a series once, by its master; its occurrences come with it).
    /// </summary>
    protected override Flow<ProtectedObjectDetails, (ProtectedObjectDetails container, Event driveItem), NotUsed> GetItemsFlow(ICloudTask task, User sourceAccount)
    {
        return Flow.Create<ProtectedObjectDetails>()
            .SelectAsync(1, async container =>
            {
                try
                {
                    var unprotectedItems = FilterUnprotectedItemsToBackup(sourceAccount, container);
                    var changes = await _eventProvider.GetIncrementalChangesAsync(sourceAccount.Id, container.ExternalSourceId, null,
                        GetLocalSynchronizationTokenOrEmpty(container.ExternalSourceId), task.CancellationSource.Token).ToListAsync();
                    TrySetLocalSynchronizationToken(container.ExternalSourceId, _eventProvider.SynchronizationToken);

                    var events = unprotectedItems.Values.Concat(changes)
                        .Where(current => current.IsRemoved() || (current.Type.HasValue && current.Type != EventType.Occurrence))
                        .ToList();
                    _featureHelper.SetProgress(task, totalObjects: events.Count);
                    return events.Select(current => (container, current)).ToList();
                }
                catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
                {
                    Logger.ErrorWithSource(exception, "has thrown an exception", nameof(ExchangeCalendarsBackupFeature), nameof(GetItemsFlow));
                    ErrorHandler.SetError(container.ExternalSourceId, exception);
                    return new List<(ProtectedObjectDetails, Event)>();
                }
            })
            .SelectMany(events => events);
    }

    /// <summary>
    /// An event that is gone at the source (Graph's NotFound) counts as skipped.
    /// </summary>
    protected override Flow<(ProtectedObjectDetails container, Event driveItem, Office365ChangeType changeType, bool contentIsUploaded,
        bool metadataIsUploaded, Exception exception), (ProtectedObjectDetails container, Event driveItem, Office365ChangeType changeType,
        bool contentIsUploaded, bool skipContainerDeleteCompletion), NotUsed> ExceptionFlow()
    {
        return Flow.Create<(ProtectedObjectDetails container, Event driveItem, Office365ChangeType changeType, bool contentIsUploaded,
                bool metadataIsUploaded, Exception exception)>()
            .Select(current => (current.container, current.driveItem, current.changeType, current.contentIsUploaded,
                current.metadataIsUploaded || current.exception is ServiceException { StatusCode: HttpStatusCode.NotFound }));
    }

    /// <summary>
    /// The metadata of each batch of events, sent in one call.
    /// </summary>
    private Flow<IEnumerable<(ProtectedObjectDetails, Event, Office365ChangeType, string)>,
        List<(ProtectedObjectDetails, Event, Office365ChangeType, string, FileMetadataResponse, bool, Exception)>, NotUsed> SendMetadataFiles(
        ConcurrentDictionary<string, Event> masterEvents, CancellationToken cancellationToken)
    {
        return Flow.Create<IEnumerable<(ProtectedObjectDetails, Event, Office365ChangeType, string)>>()
            .SelectAsync(1, batch => SendMetadataFiles(batch, masterEvents, cancellationToken));
    }

    /// <summary>
    /// The event as JSON, with its attachments, staged under the version the server gave it. An
    /// event whose metadata was not taken, or that was skipped, is not staged.
    /// </summary>
    private Flow<(ProtectedObjectDetails, Event, Office365ChangeType, string, FileMetadataResponse, bool, Exception), StageObject<Event>, NotUsed>
        SaveFilesToFileSystem(ICloudTask task, User sourceAccount)
    {
        return Flow.Create<(ProtectedObjectDetails Container, Event Item, Office365ChangeType ChangeType, string ChangeKey,
                FileMetadataResponse Metadata, bool Skipped, Exception Exception)>()
            .SelectAsync(Configuration.ConcurrencySize, async data =>
            {
                try
                {
                    if (data.Metadata is not { IsValid: true } || data.Skipped)
                    {
                        return new StageObject<Event>(data.Container, data.Item, data.ChangeType, null, data.Item.Id, false,
                            data.Metadata?.ProtectedObjectGuid ?? string.Empty, data.Metadata?.ProtectedObjectVersionGuid ?? string.Empty, data.Skipped, data.Exception);
                    }

                    await _cloudRestService.WaitForStagingAsync(nameof(ExchangeCalendarsBackupFeature), nameof(SaveFilesToFileSystem),
                        Configuration.RetryTime, task.CancellationSource.Token);

                    if (data.Item.HasAttachments == true)
                    {
                        data.Item.Attachments = new EventAttachmentsCollectionPage();
                        await foreach (var attachment in _attachmentProvider.GetChildrenAsync(sourceAccount.Id, data.Item.Id, null, task.CancellationSource.Token))
                        {
                            data.Item.Attachments.Add(attachment);
                        }
                    }

                    var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data.Item));
                    data.Item.Attachments = null;
                    await using (var stream = new MemoryStream(content))
                    {
                        await StageProvider.SaveAsync(stream, data.Metadata, task.CancellationSource.Token);
                    }

                    _featureHelper.SetProgress(task, content.Length);
                    var filename = StageProvider.GetStageFilename(data.Metadata.ProtectedObjectGuid, data.Metadata.ProtectedObjectVersionGuid);
                    return new StageObject<Event>(data.Container, data.Item, data.ChangeType, null, data.Item.Id, true,
                        data.Metadata.ProtectedObjectGuid, data.Metadata.ProtectedObjectVersionGuid, data.Skipped, StagingFile: filename);
                }
                catch (Exception e) when (!TaskStateHandler.ShouldInterruptTask(e))
                {
                    Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeCalendarsBackupFeature), nameof(SaveFilesToFileSystem));
                    ErrorHandler.SetError(data.Item.Id, e);
                    return new StageObject<Event>(data.Container, data.Item, data.ChangeType, null, data.Item.Id, false,
                        data.Metadata?.ProtectedObjectGuid ?? string.Empty, data.Metadata?.ProtectedObjectVersionGuid ?? string.Empty, data.Skipped, e);
                }
            });
    }

    /// <summary>
    /// An event removed at the source leaves the backup: its live records are deleted. One that
    /// never had a record is done at once.
    /// </summary>
    private Flow<(ProtectedObjectDetails, Event, Office365ChangeType, string), (ProtectedObjectDetails, Event, Office365ChangeType, bool, bool, Exception), NotUsed>
        DeleteItemFlow(CancellationToken cancellationToken)
    {
        return Flow.Create<(ProtectedObjectDetails Container, Event Item, Office365ChangeType ChangeType, string ChangeKey)>()
            .SelectAsync(1, async current =>
            {
                try
                {
                    foreach (var record in (await _cloudRestService.GetProtectedObjectsByExternalIdAsync(current.Item.Id, cancellationToken)).Where(r => !r.Deleted))
                    {
                        await _cloudRestService.DeleteProtectedObjectAsync(record.Guid, cancellationToken);
                    }

                    return (current.Container, current.Item, current.ChangeType, true, false, (Exception)null);
                }
                catch (Exception e) when (!TaskStateHandler.ShouldInterruptTask(e))
                {
                    Logger.ErrorWithSource(e, "has thrown an exception", nameof(ExchangeCalendarsBackupFeature), nameof(DeleteItemFlow));
                    ErrorHandler.SetError(current.Item.Id, e);
                    return (current.Container, current.Item, current.ChangeType, false, false, e);
                }
            });
    }

    /// <summary>
    /// What the server keeps of an event to show it and to find a series' occurrences (an occurrence
    /// names its master).
    /// </summary>
    private static CalendarEventMetadata CreateMetadata(Event calendarEvent, Event masterEvent)
    {
        return new CalendarEventMetadata
        {
            Subject = calendarEvent.Subject ?? masterEvent?.Subject,
            Start = calendarEvent.Start.ToDateTimeOffset().ToUnixTimeMilliseconds(),
            End = calendarEvent.End.ToDateTimeOffset().ToUnixTimeMilliseconds(),
            Type = calendarEvent.Type?.ToString(),
            SeriesMaterId = calendarEvent.SeriesMasterId ?? masterEvent?.Id
        };
    }

    /// <summary>
    /// What a calendar's container keeps of it to make it again: its color and its calendar group
    /// (the keys <see cref="Providers.CalendarProvider.CreateAsync"/> reads).
    /// </summary>
    private static Dictionary<string, object> GetCalendarAdditionalData(List<GroupedCalendars> groupedCalendars, Calendar calendar)
    {
        var data = new Dictionary<string, object> { ["hexColor"] = calendar.HexColor, ["color"] = calendar.Color?.ToString() };
        var group = groupedCalendars.FirstOrDefault(g => g.Calendars.Any(c => c.Id == calendar.Id));
        if (group != null)
        {
            data["calendarGroup"] = group.Id;
            data["calendarGroupName"] = group.Name;
        }

        return data;
    }

    /// <summary>
    /// The containers and items below a removed calendar's container count as done.
    /// </summary>
    private async Task IncrementCountersForDeletedContainersAsync(ICloudTask task, string containerGuid)
    {
        var (dirs, files) = await _cloudRestService.GetProtectedObjectContainerCountRecursive(containerGuid, task.CancellationSource.Token);
        _featureHelper.SetProgress(task, totalObjects: files, totalDirectories: dirs,
            diagnosticsCounter: new Counter(successfulObjects: files, successfulDirectories: dirs));
    }
}
