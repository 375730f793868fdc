/*
 * Expands recurring calendar series during the Exchange calendar backup and builds metadata upload
 * requests for the resulting events. ProcessMasterItemsFlow stores each series master in a shared
 * concurrent dictionary, fetches its occurrences, updates progress and container counters, and
 * pairs each occurrence with a flag derived from DeleteOccurrencesAsync. CreateMetadataRequest
 * later reads that dictionary to date occurrences by their master, so masters must be collected
 * before requests for their occurrences are built.
 */
using System.Collections.Concurrent;
using Autofac;
using JalveBex.Core.Data.Migrations;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed partial class ExchangeCalendarsBackupFeature 
    : BackupFeatureAkkaBase<Calendar, Event>, IBackupTask
{
    /// <summary>
    /// Returns the current event flagged true, followed, when it is a series master, by its
    /// occurrences with their own flags; a failure while expanding sets the master's flag to false.
    /// </summary>
    private async Task<List<(ProtectedObjectDetails, Event, bool)>> ProcessMasterItemsFlow(
        (ProtectedObjectDetails, Event) current,
        ConcurrentDictionary<string, Event> masterItems,
        Entity sourceAccount,
        ICloudTask task)
    {
        var result = new List<(ProtectedObjectDetails, Event, bool)>
        {
            (current.Item1, current.Item2, true)
        };

        if (current.Item2.Type != EventType.SeriesMaster)
        {
            return result;
        }

        // On a duplicate Id the first stored event is kept and only a warning is logged; the
        // occurrences are still fetched and processed.
        if( !masterItems.TryAdd(current.Item2.Id, current.Item2) )
        {
            Logger.WarningWithSource("Can't collect master event with Id: '{@ItemId}'", 
                nameof(ExchangeCalendarsBackupFeature),
                nameof(ProcessMasterItemsFlow),
                current.Item2.Id);
        }

        try
        {
            var events = await _eventProvider
                .GetEventOccurrencesAsync(sourceAccount.Id, current.Item2.Id);

            _featureHelper.SetProgress(
                task,
                totalObjects: events.Count()
            );

            _containersInformation.IncrementTotal(current.Item1, events.Count());

            var items = await DeleteOccurrencesAsync(
                current.Item2.Id,
                events.Select(s => s.Id).ToHashSet(),
                task.CancellationSource.Token);

            result.AddRange(events
                .Select(s =>
                {
                    // FirstOrDefault yields the default tuple when no entry matches, so an
                    // occurrence absent from the returned entries is flagged true; otherwise the
                    // matching entry's third value is used.
                    var previousState = items.FirstOrDefault(i => i.Item2 == s.Id);
                    return (current.Item1, s,
                        previousState == (null, null, false)
                        || items.FirstOrDefault(i => i.Item2 == s.Id).Item3);
                })
            );
        }
        catch (Exception e)
        {
            Logger.WarningWithSource(e, 
                "Process master items by subject: '{Subject}', type: '{Type}' registered a problem with event processing.", 
                nameof(ExchangeCalendarsBackupFeature),
                nameof(ProcessMasterItemsFlow),
                current.Item2.Subject, 
                current.Item2.Type);
                
            // Tuples are value types, so setting Item3 on this copy does not change the list; the
            // entry is removed and reinserted at index 0 to store the false flag.
            var element = result.FirstOrDefault();
            if (element.Item1 != null || element.Item2 != null || element.Item3)
            {
                result.RemoveAt(0);
                element.Item3 = false;
                result.Insert(0, element);
            }
        }

        return result;
    }

    private (ProtectedObjectDetails, Event, Office365ChangeType, string, FileMetadataResponse, bool, Exception) SkipDuplicateMetadata(
        (ProtectedObjectDetails, Event, Office365ChangeType, string) duplicate)
    {
        Logger.Warning("Skip send metadata for duplicate {Item}", duplicate.Item2.Id);
        // The item passes through with no response and no exception and its flag set true, so no
        // metadata is sent for it.
        return (duplicate.Item1, duplicate.Item2, duplicate.Item3, duplicate.Item4, null, true, null);
    }

    private FileMetadataRequest CreateMetadataRequest(
        (ProtectedObjectDetails, Event, Office365ChangeType, string) item,
        ConcurrentDictionary<string, Event> masterEvents)
    {
        long lastModified;
        Event masterEvent = null;

        if (item.Item2.Type == EventType.Occurrence)
        {
            // Occurrences take their timestamp from the series master, which
            // ProcessMasterItemsFlow must already have stored; if it is missing, the current UTC
            // time is used instead.
            if (!masterEvents.TryGetValue(item.Item2.SeriesMasterId, out masterEvent))
            {
                Logger.ErrorWithSource("Can't find master event with Id: '{seriesMasterId}'",
                    nameof(ExchangeCalendarsBackupFeature),
                    "SendMetadataFiles",
                    item.Item2.SeriesMasterId);
                lastModified = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                lastModified = GetLastModifiedUnixTime(masterEvent);
            }
        }
        else
        {
            lastModified = GetLastModifiedUnixTime(item.Item2);
        }

        // masterEvent is still null here for non-occurrences and for occurrences whose master was
        // not found, and is passed to CreateMetadata that way.
        return new FileMetadataRequest(
            item.Item2.Id,
            item.Item2.Id + ".json",
            item.Item1.Guid,
            ItemType,
            string.Empty,
            lastModified,
            null,
            CreateMetadata(item.Item2, masterEvent),
            null,
            CloudVersion.NodeStorage);
    }

    /// <summary>
    /// Throws when LastModifiedDateTime is null instead of guessing a value; otherwise it converts
    /// the time to Unix milliseconds in UTC, so 1970-01-01T00:00:01Z gives 1000.
    /// </summary>
    private static long GetLastModifiedUnixTime(Event calendarEvent)
    {
        var lastModified = calendarEvent.LastModifiedDateTime
            ?? throw new InvalidOperationException("Missing LastModifiedDateTime");
        return new DateTimeOffset(lastModified.UtcDateTime).ToUnixTimeMilliseconds();
    }
}
