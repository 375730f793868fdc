/*
 * Supports calendar backup in three ways. It reconciles the backed-up occurrences of a recurring
 * event series against the occurrence IDs that Graph currently reports, and deletes server copies
 * that no longer match. It lists a user's calendar groups together with their calendars. It also
 * builds an Akka stream stage that passes on only the containers that need backing up.
 * DeleteOccurrencesAsync uses the cloud REST service for both lookup and deletion, while
 * HasChangesFlow combines the stored synchronization token, the event provider's change check and
 * the filter of unprotected items.
 */
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.Responses;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Interfaces;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using JalveBex.Core.Tasks.Office365;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using Microsoft.Graph;
using Microsoft.IdentityModel.Abstractions;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Concurrent;

namespace JalveBex.Core.Office365.Features.Exchange
{
    public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<Calendar, Event>, IBackupTask
    {
        /// <summary>
        /// Returns one tuple per occurrence, where Result is false only when a deletion threw;
        /// occurrences that were kept and deletions that returned normally carry the value reported
        /// for them.
        /// </summary>
        private async Task<IList<(string guid, string externalId, bool Result)>> DeleteOccurrencesAsync(string seriesMasterId, IReadOnlySet<string> graphExternalIds, CancellationToken cancellationToken)
        {
            /* BEGIN try to match serverOccurrences in case of changed caledar occurrence name/subject */
            var exsistingSeriesMaster = (await _cloudRestService.GetProtectedObjectsByExternalIdAsync(seriesMasterId, cancellationToken)).SingleOrDefault(w => !w.Deleted);
            if (exsistingSeriesMaster == null)
            {
                // With no live series master on the server nothing is deleted, and every Graph ID
                // is reported as succeeded with an empty guid.
                return graphExternalIds.Select(x => (string.Empty, x, true)).ToList();
            }

            CalendarEventMetadata? versionMetadata = null;
            if (exsistingSeriesMaster.LastVersion.Metadata != null)
            {
                versionMetadata = JsonConvert.DeserializeObject<CalendarEventMetadata>(exsistingSeriesMaster.LastVersion.Metadata.Value);
            }

            // This also holds when metadata is absent or deserializes to null, because a null Type
            // never equals the SeriesMaster name.
            if (versionMetadata?.Type != EventType.SeriesMaster.ToString())
            {
                return graphExternalIds.Select(x => (string.Empty, x, true)).ToList();
            }
            /*END try to match serverOccurrences in case of changed caledar occurrence name/subject*/

            var serverOccurrences = await _cloudRestService.GetEventOccurrencesAsync(exsistingSeriesMaster.Guid, cancellationToken);
            // An occurrence is kept if either its new ID or its original ID is in the Graph set.
            // For example, with ExternalSourceId "A" and NewExternalSourceId "B", a Graph set of
            // {"B"} or {"A"} keeps it, and only a set holding neither deletes it.
            var serverOccurrencesToDelete = serverOccurrences.Where(w => !w.Deleted && !graphExternalIds.Contains(w.NewExternalSourceId ?? w.ExternalSourceId) && !graphExternalIds.Contains(w.ExternalSourceId)).ToList(); // this handle deleted & re-annotated on Exchange server situations, and cleans non-exsistent back ups

            var result = new List<(string guid, string externalId, bool Result)>();

            foreach (var occurrenceToDelete in serverOccurrencesToDelete)
            {
                try
                {
                    // The tuple records the original ExternalSourceId, not the new one.
                    result.Add((occurrenceToDelete.Guid, occurrenceToDelete.ExternalSourceId, await _cloudRestService.DeleteProtectedObjectAsync(occurrenceToDelete.Guid, cancellationToken)));
                }
                catch (Exception e)
                {
                    // A failed deletion is recorded as false and the loop continues with the next
                    // occurrence.
                    result.Add((occurrenceToDelete.Guid, occurrenceToDelete.ExternalSourceId, false));

                    Logger.WarningWithSource(e, "has thrown exception", nameof(ExchangeCalendarsBackupFeature), "ProcessMasterItemsFlow");
                }
            }

            // Every server occurrence not selected for deletion, including ones already marked
            // deleted, is appended as succeeded.
            result.AddRange(serverOccurrences.Where(x => !serverOccurrencesToDelete.Contains(x)).Select(x => (x.Guid, x.ExternalSourceId, true)).ToList());

            return result;
        }

        /// <summary>
        /// Each request asks for at most 100 items, and only the page returned by GetAsync is read,
        /// both for groups and for the calendars of each group.
        /// </summary>
        private async Task<List<GroupedCalendars>> GetGroupedCalendars(string userId, CancellationToken token = default)
        {
            var result = new List<GroupedCalendars>();

            var calendarGroups = await _graphProvider.GraphClient.Users[userId].CalendarGroups.Request().Top(100).GetAsync(token);

            foreach (var calendarGroup in calendarGroups)
            {
                var calendars = await _graphProvider.GraphClient.Users[userId].CalendarGroups[calendarGroup.Id].Calendars.Request().Top(100).GetAsync(token);

                result.Add(new GroupedCalendars() { Id = calendarGroup.Id, Name = calendarGroup.Name, Calendars = calendars.ToList() });
            }

            return result;
        }

        /// <summary>
        /// SelectAsync with parallelism 1 checks containers one at a time in input order, and the
        /// Where stage drops those without changes.
        /// </summary>
        protected override Flow<ProtectedObjectDetails, ProtectedObjectDetails, Akka.NotUsed> HasChangesFlow(ICloudTask task, IPublicCloudRestService service, List<ProtectedObjectDetails> synchronizedContainers, User sourceAccount)
        {
            return Flow.Create<ProtectedObjectDetails>().SelectAsync(1, async (ProtectedObjectDetails current) =>
            {

                var token = GetLocalSynchronizationTokenOrEmpty(current.ExternalSourceId);

                bool hasChanges;
                try
                {
                    var unprotectedItemsForContainer = FilterUnprotectedItemsToBackup(sourceAccount, current);

                    // For the tenant root container, which has an empty ID, the provider is not
                    // queried, and pending unprotected items alone decide.
                    if (current.ExternalSourceId == string.Empty && unprotectedItemsForContainer.Any())
                    {   //when tenant root container is not protected but there is addition to exclude
                        hasChanges = unprotectedItemsForContainer.Any();
                    }
                    else
                    {
                        // Pending unprotected items force a backup even when the provider reports
                        // no changes since the token.
                        hasChanges = (await _eventProvider.HasChangesAsync(sourceAccount.Id, current.ExternalSourceId, token)) || unprotectedItemsForContainer.Any();
                    }
                }
                catch
                {
                    // Any exception counts as a change, so the container is backed up rather than
                    // skipped.
                    hasChanges = true; //container is not found and returns new events
                }

                // The root container is not logged because it has no path or name of its own.
                if (!hasChanges && current.ExternalSourceId != string.Empty) // empty string is the root container used just for first iteration in select
                {
                    Logger.Information("Backed up '0' of '0' {ItemTypeValue} from '{CurrentContainerPath}{ConstantsPathSeparator}{CurrentContainerName}' location)", ItemType, current.Path, "/", current.Name);
                }

                return (current, hasChanges);
            }).Where((current) => current.Item2).Select(s =>
            {
                if (s.Item1.ExternalSourceId != string.Empty) // empty string is the root container used only for first iteration in select
                {
                    Logger.Information("Backing up incremental changes from '{ContainerPath}{ConstantsPathSeparator}{ContainerName}' location", s.Item1.Path, "/", s.Item1.Name);
                }
                return s.Item1;
            });
        }
    }
}
