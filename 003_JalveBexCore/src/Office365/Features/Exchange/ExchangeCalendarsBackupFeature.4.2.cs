/*
 * Builds Microsoft Graph calendar events into backup work items. ProcessMasterItemsFlow turns one
 * event into a list of (protected object, event, flag) tuples. For a series master, it records the
 * master in the shared masterItems dictionary, fetches the occurrences, adds them to the progress
 * and container totals, and runs DeleteOccurrencesAsync on their ids. PrepareMetadataRequest
 * builds the metadata request for one event. For an occurrence, it takes the timestamp from the
 * master found in masterEvents. SkipDuplicateMetadata gives duplicates a result tuple with no
 * response and no exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.Graph;

using JalveBex.Core.Selridor;
using JalveBex.Core.Tasks;
using JalveBex.Core.Cloud;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Tasks.Models;

using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Models;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Configuration;

using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;

using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Tasks.Features.Backup.Exchange;

using GraphCalendar = Microsoft.Graph.Calendar;
using GraphEvent = Microsoft.Graph.Event;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<GraphCalendar, GraphEvent>, IBackupTask
{
    async Task<List<(ProtectedObjectDetails, GraphEvent, bool)>> ProcessMasterItemsFlow(
        (ProtectedObjectDetails, GraphEvent) current)
    {
        var results = new List<(ProtectedObjectDetails, GraphEvent, bool)>();

        var (protectedObject, graphEvent) = current;

        // The input event is always the first entry with a true flag, and the catch block depends
        // on it staying at index 0.
        results.Add((protectedObject, graphEvent, true));

        // Events that are not series masters need no expansion, so only the single entry is
        // returned.
        if (graphEvent.Type != EventType.SeriesMaster)
            return results;

        // TryAdd fails when the same master id is already present. This is only logged, and the
        // occurrences are still fetched.
        if (!masterItems.TryAdd(graphEvent.Id, graphEvent))
            Logger.WarningWithSource(
                "Can't collect master event with Id: '{@ItemId}'",
                nameof(ExchangeCalendarsBackupFeature),
                nameof(ProcessMasterItemsFlow),
                graphEvent.Id);

        try
        {
            var occurrences =
                await _eventProvider.GetEventOccurrencesAsync(sourceAccount!.Id, graphEvent.Id);

            // The totals grow by the number of occurrences, so progress counts each expanded
            // occurrence as its own item.
            _featureHelper.SetProgress(task, totalCount: occurrences.Count());
            _containersInformation.IncrementTotal(protectedObject, occurrences.Count());

            var items = await DeleteOccurrencesAsync(graphEvent.Id,
                occurrences.Select(s => s.Id).ToHashSet(), task.CancellationSource.Token);

            results.AddRange(occurrences.Select(s =>
            {
                var itemResult = items.FirstOrDefault(i => i.Item2 == s.Id);

                // The first clause is true when FirstOrDefault found no match and returned the
                // default tuple. An unmatched occurrence is therefore flagged true, and a matched
                // one takes its result's third value.
                return (protectedObject, s,
                    itemResult.Item1 is null && itemResult.Item2 is null && !itemResult.Item3 ||
                    items.FirstOrDefault(i => i.Item2 == s.Id).Item3);
            }));
        }
        catch (Exception e)
        {
            Logger.WarningWithSource(
                e,
                "Process master items by subject: '{Subject}', type: '{Type}' registered a problem with event processing.",
                nameof(ExchangeCalendarsBackupFeature),
                nameof(ProcessMasterItemsFlow),
                graphEvent.Subject, graphEvent.Type);
            // The list holds the master entry from the start, so this condition holds whenever the
            // list is non-empty. The tuple is a copy, so it is removed, changed to false and
            // inserted back at index 0.
            var item = results.FirstOrDefault();

            if (item.Item1 is not null || item.Item2 is not null || item.Item3)
            {
                results.RemoveAt(0);
                item.Item3 = false;
                results.Insert(0, item);
            }
        }

        return results;
    }

    private (ProtectedObjectDetails, GraphEvent, Office365ChangeType, string, FileMetadataResponse?, bool, Exception?) SkipDuplicateMetadata(
        (ProtectedObjectDetails, GraphEvent, Office365ChangeType, string) duplicate)
    {
        Logger.Warning("Skip send metadata for duplicate {Item}", duplicate.Item2.Id);

        return (duplicate.Item1, duplicate.Item2, duplicate.Item3, duplicate.Item4, null, true, null);
    }

    private FileMetadataRequest PrepareMetadataRequest((
        ProtectedObjectDetails, GraphEvent, Office365ChangeType, string) item)
    {
        long mTime;
        GraphEvent? graphMasterEvent = null;

        // An occurrence's modification time comes from its series master. A missing master is
        // logged and the current UTC time is used instead.
        if (item.Item2.Type == EventType.Occurrence)
        {
            if (!masterEvents.TryGetValue(item.Item2.SeriesMasterId!, out graphMasterEvent))
            {
                Logger.ErrorWithSource("Can't find master event with Id: '{seriesMasterId}'",
                    nameof(ExchangeCalendarsBackupFeature),
                    nameof(SendMetadataFiles),
                    item.Item2.SeriesMasterId);

                mTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                mTime = new DateTimeOffset((
                        graphMasterEvent!.LastModifiedDateTime ??
                        throw new InvalidOperationException("Missing LastModifiedDateTime"))
                    .UtcDateTime)
                    .ToUnixTimeMilliseconds();
            }
        }
        else
        {
            // Any other event uses its own LastModifiedDateTime. A missing value throws instead of
            // falling back. For example, 1970-01-01T00:00:01Z becomes 1000 ms.
            mTime = new DateTimeOffset((
                    item.Item2.LastModifiedDateTime ??
                    throw new InvalidOperationException("Missing LastModifiedDateTime"))
                .UtcDateTime)
                .ToUnixTimeMilliseconds();
        }


        // The file name is the event id plus ".json". CreateMetadata also receives the master,
        // which stays null for events that are not occurrences.
        return new FileMetadataRequest(
            item.Item2.Id!,
            string.Concat(item.Item2.Id, ".json"),
            item.Item1.Guid,
            ItemType,
            string.Empty,
            mTime,
            null,
            CreateMetadata(item.Item2, graphMasterEvent),
            null
        );
    }
}
