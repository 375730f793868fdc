/*
 * Reconciles a user's stored calendar containers with the calendar changes returned by the
 * provider for a synchronization token, streaming each container it creates, restores, updates or
 * leaves unchanged. A working copy of the known containers and a set of their external ids are
 * built first. Each returned calendar then either gets a new container, restores a deleted
 * version, refreshes an existing entry or is left as is, with its id struck from the set. After
 * all changes are handled, every id left in the set belongs to a calendar absent from the changes,
 * and its container is removed. Progress counters and the global synchronization token are updated
 * along the way.
 */
namespace JalveBex.Core.Office365.Features.Exchange;

using Cloud.Models;
using JalveBex.Core.Infrastructure.Collections;
using Data.Providers;
using DataLayer;
using DataLayer.Model;
using DTO.Graph;
using Enums;
using Helpers;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using Infrastructure.Handlers;
using Selridor;
using Selridor.DTO;
using ValratoDatabase.Queries;
using Microsoft.Graph;
using Newtonsoft.Json;
using Polly;
using Protocol;
using Serilog;
using StateManager.DTO;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Tasks;
using Exception = System.Exception;


public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<Calendar, Event>, IBackupTask
{
    #region - - - - - - Methods - - - - - -

#pragma warning disable SA1006
    protected override async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeFlatContainersStructureAsync(
        ICloudTask task,
        ProtectedObjectDetails sourceAccount,
        IEnumerable<ProtectedObjectDetails> synchronizedContainers,
        LimitedString synchronizationToken
    )
    #pragma warning restore SA1006
    {
        // Throws before any provider call if the task has no feature container guid.
        ArgumentException.ThrowIfNullOrWhiteSpace(task.FeatureContainerGuid, "task.FeatureContainerGuid");

        // Passes the account's mail address to the provider with the change request.
        var additionalData = new Dictionary<string, object> { ["userMail"] = sourceAccount.Mail };

        // On a forced full backup, only containers of this feature's container type are
        // considered; otherwise every synchronized container is used.
        IEnumerable<ProtectedObjectDetails> containers = task.Options.ForceFullBackup
                                                             ? synchronizedContainers.Where(c => c.CloudContainerType == ContainerType)
                                                             : synchronizedContainers;

        // Working copy that grows as containers are created and swaps an entry when a deleted
        // version is restored, so later lookups see earlier results.
        var processedCalendarContainers = new LockingList<ProtectedObjectDetails>(containers);

        // First throws if the virtual root container is not among the containers, which stops the
        // whole run.
        ProtectedObjectDetails rootContainer = processedCalendarContainers.First(c => c.CloudId == VirtualRootGuid);

        // Ids of live, non-root containers; each calendar seen in the changes is removed, and
        // whatever remains at the end is treated as deleted.
        var containersGuids = new HashSet<string>(processedCalendarContainers.Where(c => !c.Deleted).Select(c => c.ExternalSourceId));
        containersGuids.Remove(rootContainer.ExternalSourceId);

        var lastChangeType = Office365ChangeType.None;
        // All changes are materialized before processing, so the total can be reported up front.
        List<Calendar> incrementalChanges = await _providerBase.GetIncrementalChangesAsync(sourceAccount.Id, null, additionalData, synchronizationToken, task.CancellationSource.Token).ToListAsync();

        // Feeds the number of returned changes into the task progress.
        _featureHelper.SetProgress(task, null, null, incrementalChanges.Count, null);
        // Fetched once and reused to build the additional properties stored with each new
        // container.
        List<GroupedCalendars> groupedCalendars = await GetGroupedCalendars(sourceAccount.Id, task.CancellationSource.Token);

        foreach (Calendar? calendar in incrementalChanges)
        {
            // A null entry has no id, so it is logged and skipped without touching the set of ids.
            if (calendar == null)
            {
                Logger.ErrorWithSource(
                    message: "Microsoft.Graph has returned a null instead of a Calendar instance",
                    context: nameof(ExchangeCalendarsBackupFeature),
                    sourceMethod: nameof(SynchronizeFlatContainersStructureAsync));

                continue;
            }

            // Marks this calendar as still present so its container is not removed after the loop.
            containersGuids.Remove(calendar.Id);
            // Every stored version of this calendar except the virtual root entry.
            ImmutableArray<ProtectedObjectDetails> containerVersions = processedCalendarContainers.Where(container => container.ExternalSourceId == calendar.Id && container.CloudId != VirtualRootGuid)
                                                                                                  .ToImmutableArray();

            ProtectedObjectDetails? pot = default;

            try
            {
                // A forced full backup always creates a new container, even when versions already
                // exist.
                if (task.Options.ForceFullBackup)
                {
                    string additionalPodProperties = JsonConvert.SerializeObject(GetCalendarAdditionalData(groupedCalendars, calendar));

                    pot = await CreateContainerAsync(task, rootContainer, calendar.Name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), calendar.Id, additionalPodProperties, true);

                    processedCalendarContainers.Add(pot);

                    lastChangeType = Office365ChangeType.Add;
                }
                else if (containerVersions.Any())
                {
                    // Find an item unchanged since the previous cycle.
                    pot = containerVersions.FirstOrDefault(version => version.SyncCycleInfo != SynchronizationCycleInfo && !version.Deleted)
                          ?? containerVersions.FirstOrDefault(version => version.SyncCycleInfo != SynchronizationCycleInfo);

                    // Null here means every version was already produced in the current cycle.
                    if (pot == null)
                    {
                        // No matching version was found, so the Calendar was renamed:
                        // create a new version for the Calendar.
                        string additionalPodProperties = JsonConvert.SerializeObject(GetCalendarAdditionalData(groupedCalendars, calendar));

                        pot = await CreateContainerAsync(task, rootContainer, calendar.Name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), calendar.Id, additionalPodProperties, false);

                        processedCalendarContainers.Add(pot);

                        lastChangeType = Office365ChangeType.Rename;
                    }
                    else if (pot.Deleted)
                    {
                        // The existing item was marked as deleted during one of previous cycles.
                        // Remove the other not deleted versions and restore this item.
                        IEnumerable<ProtectedObjectDetails> agedContainers = containerVersions.Where(version => !version.Deleted);

                        // Removes each live version so that only the restored one stays active.
                        foreach (ProtectedObjectDetails? agedContainer in agedContainers)
                        {
                            await RemoveContainerAsync(task, agedContainer, CancellationToken.None);
                        }

                        // The old entry is taken out and the updated object added in its place,
                        // keeping one entry per version.
                        processedCalendarContainers.Remove(pot);

                        pot = await UpdateContainerAsync(task, pot.Guid, false, calendar.Id);

                        processedCalendarContainers.Add(pot);

                        lastChangeType = Office365ChangeType.Update;
                    }
                    else
                    {
                        // Counted as unchanged in the progress update below.
                        lastChangeType = Office365ChangeType.None;
                    }
                }
                else
                {
                    // A new item appeared during current backup session. Create version 0 of the item.
                    pot = processedCalendarContainers.FirstOrDefault(c => c.ExternalSourceId == calendar.Id);

                    if (pot == null)
                    {
                        string additionalPodProperties = JsonConvert.SerializeObject(GetCalendarAdditionalData(groupedCalendars, calendar));

                        pot = await CreateContainerAsync(task, rootContainer, calendar.Name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), calendar.Id, additionalPodProperties, true);

                        processedCalendarContainers.Add(pot);

                        lastChangeType = Office365ChangeType.Add;
                    }
                    else
                    {
                        containersGuids.Remove(pot.ExternalSourceId);

                        pot = await UpdateContainerAsync(task, pot.Guid, false, calendar.Id);

                        lastChangeType = Office365ChangeType.Update;
                    }
                }
            }
            catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeCalendarsBackupFeature), nameof(SynchronizeFlatContainersStructureAsync));
            }
            finally
            {
                // Runs for every calendar, including failed ones, so the provider's latest token
                // is always recorded.
                TrySetGlobalSynchronizationToken(_providerBase.SynchronizationToken);
            }

            // The container stays null when the step failed before it was assigned; such calendars
            // are logged as failed and add nothing to progress.
            if (pot == null)
            {
                Logger.Error("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'failed'", ContainerType, calendar.Id, lastChangeType);

                continue;
            }

            Logger.Debug("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'succeeded'", ContainerType, calendar.Id, lastChangeType);

            // Changed containers go in the second counter slot and unchanged ones in the fifth.
            _featureHelper.SetProgress(
                task,
                null,
                null,
                null,
                lastChangeType != Office365ChangeType.None
                    ? new Counter(null, 1, null, null, null)
                    : new Counter(null, null, null, null, 1));

            // Yielded one by one, so the caller can act on each container before the next calendar
            // is processed.
            yield return pot;
        }

        // These calendars were not in the changes, so their containers are removed.
        foreach (string? externalSourceId in containersGuids)
        {
            // The id came from this list, so a matching entry exists.
            ProtectedObjectDetails pot = processedCalendarContainers.First(c => c.ExternalSourceId == externalSourceId);

            // Removal reports success as a boolean instead of throwing, so one failed removal does
            // not stop the rest.
            if (await RemoveContainerAsync(task, pot, CancellationToken.None))
            {
                Logger.Information("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'succeeded'", ContainerType, externalSourceId, Office365ChangeType.Delete);

                // Adds one to the same count as the change total and counts the deletion as a
                // change.
                _featureHelper.SetProgress(task, null, null, 1, new Counter(null, 1, null, null, null));

                // Updates the counters kept for deleted containers of this container.
                await IncrementCountersForDeletedContainersAsync(task, pot.Guid);
            }
            else
            {
                Logger.Error("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'failed'", ContainerType, externalSourceId, Office365ChangeType.Delete);
            }
        }
    }

    #endregion
}
