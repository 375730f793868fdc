/*
 * Mirrors a user's calendar list from Microsoft Graph into backed-up containers for a backup task.
 * SynchronizeFlatContainersStructureAsync fetches the calendars through the provider and matches
 * each one against existing containers, first by external id and then by name. For each match it
 * creates, renames, revives or re-links a container, then yields it to the caller. Ids seen during
 * the pass are removed from a candidate set built from live containers, and containers whose ids
 * are still in that set at the end are removed. After each non-null calendar the provider's
 * synchronization token is pushed, and progress is reported as containers are yielded or removed.
 */
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Immutable;
using System.Diagnostics;
using User = Microsoft.Graph.User;

namespace JalveBex.Core.Office365.Features.Exchange
{
    public sealed partial class ExchangeCalendarsBackupFeature : BackupFeatureAkkaBase<global::Microsoft.Graph.Calendar, global::Microsoft.Graph.Event>, IBackupTask
    {
        /// <summary>
        /// Streams one backed-up container per calendar the service returns, then removes
        /// containers whose calendars are gone. The root container (the one in the task's
        /// FeatureContainerGuid) is never removed, and must already be in synchronizedContainers or
        /// First throws.
        /// </summary>
        private async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeFlatContainersStructureAsync(ICloudTask task, User sourceAccount, List<ProtectedObjectDetails> synchronizedContainers, SynchronizationToken? synchronizationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(task.FeatureContainerGuid);

            var properties = new Dictionary<string, object> { { "userMail", sourceAccount.Mail } };

            // On a forced full backup only the direct children of the feature container are kept,
            // so every calendar below is recreated rather than matched against older versions.
            var synchronizedCalendars = new LockingList<ProtectedObjectDetails>(task.Options.ForceFullBackup ? synchronizedContainers.Where(c => string.Equals(c.ParentGuid, task.FeatureContainerGuid)) : synchronizedContainers);
            // The root is the first entry whose ParentGuid is the feature container; each new
            // container is created under it.
            var synchronizedRoot = synchronizedCalendars.First(c => string.Equals(c.ParentGuid, task.FeatureContainerGuid));
            // The candidates are the external ids of live containers, with duplicates collapsed.
            // Each id the service still returns is taken out below, and whatever is left at the
            // end is deleted.
            var removedCalendars = new HashSet<string?>(synchronizedCalendars.Where(c => c.Deleted is false).Select(c => c.ExternalSourceId));
            removedCalendars.Remove(synchronizedRoot.ExternalSourceId);

            var calendarsChangeType = Office365ChangeType.None;

            // The results are collected into a list so their count, including any null entries,
            // can be reported as the total before the loop starts.
            var allCalendars = await _providerBase.GetIncrementalChangesAsync(sourceAccount.Id, null, properties, synchronizationToken, task.CancellationSource.Token).ToListAsync();
            _featureHelper.SetProgress(task, totalDirectories: allCalendars.Count);
            var groupedCalendars = await GetGroupedCalendars(sourceAccount.Id, task.CancellationSource.Token);

            foreach (var calendar in allCalendars)
            {
                if (calendar == null)
                {
                    Logger.ErrorWithSource("Microsoft.Graph has returned a null instead of a Calendar instance", nameof(ExchangeCalendarsBackupFeature), nameof(SynchronizeFlatContainersStructureAsync));
                    continue;
                }

                removedCalendars.Remove(calendar.Id);

                // This is taken as an immutable snapshot, so containers added for this calendar
                // later in the same iteration are not included.
                var calendarVersions = synchronizedCalendars.Where(version => string.Equals(calendar.Id, version.ExternalSourceId)).ToImmutableArray();

                var calendarDTO = default(ProtectedObjectDetails?);
                try
                {
                    if (task.Options.ForceFullBackup)
                    {
                        // On a forced full backup a container is always created with isRestored
                        // true, even when one with the same id already exists.
                        calendarDTO = await CreateContainerAsync(task, synchronizedRoot, calendar.Name!, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), calendar.Id, JsonConvert.SerializeObject(GetCalendarAdditionalData(groupedCalendars, calendar)), isRestored: true);
                        synchronizedCalendars.Add(calendarDTO);

                        calendarsChangeType = Office365ChangeType.Add;
                    }
                    else
                    {
                        if (calendarVersions.Any())
                        {
                            // Same id but no same-named version means a rename. For example,
                            // container A (id a, name "Work") and calendar a now named "Office"
                            // give a new "Office" container, while A stays live because id a is no
                            // longer a candidate.
                            calendarDTO = calendarVersions.FirstOrDefault(version => string.Equals(version.Name, calendar.Name));

                            if (calendarDTO == null)
                            {
                                calendarDTO = await CreateContainerAsync(task, synchronizedRoot, calendar.Name!, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), calendar.Id, JsonConvert.SerializeObject(GetCalendarAdditionalData(groupedCalendars, calendar)), isRestored: false);
                                synchronizedCalendars.Add(calendarDTO);

                                calendarsChangeType = Office365ChangeType.Rename;
                            }
                            else if (calendarDTO.Deleted)
                            {
                                // Before the deleted same-named version is revived, all other live
                                // versions of this id are removed, so only one stays live.
                                // CancellationToken.None lets these removals finish even if the
                                // task is cancelled.
                                foreach (var version in calendarVersions.Where(version => version.Deleted is false))
                                {
                                    await RemoveContainerAsync(task, version, CancellationToken.None);
                                }

                                // The old entry is swapped for the updated one, so later name
                                // lookups see it as not deleted.
                                synchronizedCalendars.Remove(calendarDTO);
                                calendarDTO = await UpdateContainerAsync(task, calendarDTO.Guid, deleted: false, externalSourceId: calendar.Id);
                                synchronizedCalendars.Add(calendarDTO);

                                calendarsChangeType = Office365ChangeType.Update;
                            }
                            else
                            {
                                calendarsChangeType = Office365ChangeType.None;
                            }
                        }
                        else
                        {
                            // An unknown id can still match an existing container by name, which
                            // is then re-linked to the new id instead of being duplicated.
                            calendarDTO = synchronizedCalendars.FirstOrDefault(c => string.Equals(c.Name, calendar.Name));

                            if (calendarDTO == null)
                            {
                                calendarDTO = await CreateContainerAsync(task, synchronizedRoot, calendar.Name!, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), calendar.Id, JsonConvert.SerializeObject(GetCalendarAdditionalData(groupedCalendars, calendar)), isRestored: true);
                                synchronizedCalendars.Add(calendarDTO);

                                calendarsChangeType = Office365ChangeType.Add;
                            }
                            else
                            {
                                // The container's old id is taken out of the candidates, so the
                                // re-linked container is not removed at the end.
                                removedCalendars.Remove(calendarDTO.ExternalSourceId);

                                calendarDTO = await UpdateContainerAsync(task, calendarDTO.Guid, deleted: false, externalSourceId: calendar.Id);

                                calendarsChangeType = Office365ChangeType.Update;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions that should stop the task are rethrown. Any other exception is
                    // only logged, and the calendar counts as failed below if calendarDTO was not
                    // set before the throw.
                    if (TaskStateHandler.ShouldInterruptTask(ex)) throw;

                    Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeCalendarsBackupFeature), nameof(SynchronizeFlatContainersStructureAsync));
                }
                finally
                {
                    // This runs whether the calendar succeeded or failed, so the saved token moves
                    // forward after each non-null calendar.
                    TrySetGlobalSynchronizationToken(_providerBase.SynchronizationToken);
                }

                if (calendarDTO != null)
                {
                    Logger.Debug("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'succeeded'", ContainerType, calendar.Id, calendarsChangeType);

                    // Unchanged calendars raise the fifth Counter argument, and added, renamed or
                    // updated ones raise the second.
                    _featureHelper.SetProgress(task, null, null, null, calendarsChangeType is Office365ChangeType.None ? new Counter(null, null, null, null, 1) : new Counter(null, 1, null, null, null));

                    // Unchanged containers are yielded as well, so the caller gets one container
                    // for each calendar that was handled.
                    yield return calendarDTO;
                }
                else
                {
                    Logger.Error("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'failed'", ContainerType, calendar.Id, calendarsChangeType);
                }
            }

            // For example, with live ids R (root), a and b and only a returned, the candidates end
            // as {b}, so every live container with id b is removed. The query is turned into a
            // list before any removal runs.
            foreach (var removedCalendar in synchronizedCalendars.Where(c => c.Deleted is false && removedCalendars.Contains(c.ExternalSourceId)).ToList())
            {
                // Every live container whose id is still a candidate is removed, so all live
                // versions sharing one id go together.
                var externalSourceId = removedCalendar.ExternalSourceId;

                // RemoveContainerAsync reports success as a bool. Progress and deleted-container
                // counters are raised only when it returns true.
                if (await RemoveContainerAsync(task, removedCalendar, CancellationToken.None))
                {
                    Logger.Information("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'succeeded'", ContainerType, externalSourceId, Office365ChangeType.Delete);

                    _featureHelper.SetProgress(task, null, null, 1, new Counter(null, 1, null, null, null));

                    await IncrementCountersForDeletedContainersAsync(task, removedCalendar.Guid);
                }
                else
                {
                    Logger.Error("{@ContainerType} '{@CloudContainerId}', action '{@Action}', status 'failed'", ContainerType, externalSourceId, Office365ChangeType.Delete);
                }
            }
        }
    }
}
