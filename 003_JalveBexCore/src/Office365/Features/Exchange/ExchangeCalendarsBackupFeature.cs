/*
 * Checks Exchange calendar data fetched through Microsoft Graph against objects already stored on
 * the cloud REST service. One method deletes stored occurrences of a recurring series that Graph
 * no longer reports. Another collects each calendar group with its calendars. A third builds an
 * Akka stream stage that passes on only the containers that need a backup, logging both the
 * skipped and the incremental ones.
 */
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Newtonsoft.Json;
using Serilog;
using Akka.Streams.Dsl;
using System.Collections.Concurrent;
using JalveBex.Core.Infrastructure.Extensions;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<Microsoft.Graph.Calendar, Event>, IBackupTask
{
	/// <summary>
	/// Returns one tuple per occurrence: the stored guid, the source id, and whether it now counts
	/// as deleted.
	/// </summary>
	private async Task<IList<(string occurrenceGuid, string occurrenceSourceId, bool deleted)>> DeleteOccurrencesAsync(string seriesMasterId, IReadOnlySet<string> graphExternalIds, CancellationToken cancellationToken)
	{
		// SingleOrDefault throws if more than one non-deleted stored object has this external id.
		var occurrences = (await _cloudRestService.GetProtectedObjectsByExternalIdAsync(seriesMasterId, cancellationToken)).SingleOrDefault(w => !w.Deleted);
		if (occurrences == null)
		{
			// With no live stored master, every Graph id is reported as deleted with an empty
			// guid.
			return graphExternalIds.Select(x => (string.Empty, x, true)).ToList();
		}

		CalendarEventMetadata? calendarMetadata = null;
		if (occurrences.LastVersion.Metadata != null)
		{
			calendarMetadata = JsonConvert.DeserializeObject<CalendarEventMetadata>(occurrences.LastVersion.Metadata.Value);
		}

		// Missing metadata gives a null Type, which also fails this check, so non-master objects
		// short-circuit the same way.
		if (calendarMetadata?.Type != EventType.SeriesMaster.ToString())
		{
			return graphExternalIds.Select(x => (string.Empty, x, true)).ToList();
		}

		var serverOccurrences = await _cloudRestService.GetEventOccurrencesAsync(occurrences.Guid, cancellationToken);
		// A stored occurrence is kept when its newer source id, or its original one if there is no
		// newer id, is in the Graph set. For example, Graph ids {A,B} against stored A, B and C
		// leave only C to delete.
		var serverOccurrencesToDelete = serverOccurrences.Where(w => !w.Deleted && !graphExternalIds.Contains((w.NewExternalSourceId ?? w.ExternalSourceId))).ToList();

		List<(string occurrenceGuid, string occurrenceSourceId, bool deleted)> result = [];
		foreach (var occurrenceToDelete in serverOccurrencesToDelete)
		{
			try
			{
				result.Add((occurrenceToDelete.Guid, occurrenceToDelete.ExternalSourceId, await _cloudRestService.DeleteProtectedObjectAsync(occurrenceToDelete.Guid, cancellationToken)));
			}
			catch (Exception ex)
			{
				// A failed delete is recorded as not deleted and logged, and the loop goes on with
				// the rest.
				result.Add((occurrenceToDelete.Guid, occurrenceToDelete.ExternalSourceId, false));
				Logger.WarningWithSource(ex, "has thrown exception", nameof(ExchangeCalendarsBackupFeature), nameof(ProcessMasterItemsFlow));
			}
		}

		// Every other stored occurrence, including ones already marked deleted, is reported as
		// deleted.
		result.AddRange(serverOccurrences.Where(x => !serverOccurrencesToDelete.Contains(x)).Select(x => (x.Guid, x.ExternalSourceId, true)).ToList());

		return result;
	}

	private async Task<List<GroupedCalendars>> GetGroupedCalendars(string userId, CancellationToken token = default)
	{
		List<GroupedCalendars> result = [];

		// Each request asks for up to 100 entries, and the returned page is used as it stands.
		var calendarGroups = await _graphProvider.GraphClient.Users[userId].CalendarGroups
			.Request()
			.Top(100)
			.GetAsync(token);

		foreach (var calendarGroup in calendarGroups)
		{
			var calendars = await _graphProvider.GraphClient.Users[userId].CalendarGroups[calendarGroup.Id].Calendars
				.Request()
				.Top(100)
				.GetAsync(token);

			result.Add(new GroupedCalendars
			{
				Id = calendarGroup.Id,
				Name = calendarGroup.Name,
				Calendars = calendars.ToList()
			});
		}

		return result;
	}

	private Akka.Streams.Dsl.Flow<ProtectedObjectDetails, ProtectedObjectDetails, Akka.NotUsed> HasChangesFlow(ICloudTask task, IPublicCloudRestService service, List<ProtectedObjectDetails> synchronizedContainers, Microsoft.Graph.User sourceAccount)
	{
		return Akka.Streams.Dsl.Flow.Create<ProtectedObjectDetails>()
			.SelectAsync(1, async current =>
			{
				var localSyncToken = GetLocalSynchronizationTokenOrEmpty(current.ExternalSourceId);
				bool hasChanges;
				try
				{
					var unprotectedItemsForContainer = FilterUnprotectedItemsToBackup(sourceAccount, current);

					// A container with an empty external id never queries the provider. Only
					// unprotected items decide whether it has changes.
					if (current.ExternalSourceId == string.Empty && unprotectedItemsForContainer.Any())
					{
						hasChanges = unprotectedItemsForContainer.Any();
					}
					else
					{
						hasChanges = (await _eventProvider.HasChangesAsync((sourceAccount).Id, current.ExternalSourceId, localSyncToken) || unprotectedItemsForContainer.Any());
					}
				}
				catch
				{
					// Any failure counts as a change, so the container is still backed up.
					hasChanges = true;
				}

				// The "0 of 0" line is written only for skipped containers that have an external
				// id.
				if (!hasChanges && current.ExternalSourceId != string.Empty)
				{
					Logger.Information("Backed up '0' of '0' {ItemTypeValue} from '{CurrentContainerPath}{ConstantsPathSeparator}{CurrentContainerName}' location)", ItemType, current.Path, "/", current.Name);
				}
				return (current, hasChanges);
			})
			.Where(current => current.hasChanges)
			.Select(s =>
			{
				if (s.Item1.ExternalSourceId != string.Empty)
				{
					Logger.Information("Backing up incremental changes from '{ContainerPath}{ConstantsPathSeparator}{ContainerName}' location", s.Item1.Path, "/", s.Item1.Name);
				}
				return s.Item1;
			});
	}
}
