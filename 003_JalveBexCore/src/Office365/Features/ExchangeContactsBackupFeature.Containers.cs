/*
 * Mirrors the user's contact folders into a flat set of backup containers. A container for the
 * default contact folder sits under the feature's top container, and the containers this code
 * creates for other folders go directly under it. Changed folders come from the provider's
 * incremental feed, and for each one a container is created, removed, recreated on rename or
 * restored from deleted. On a forced full backup, an existing container is first moved under the
 * default folder's container and a new one is created. Every resulting container is yielded as it
 * is produced, then every earlier container no change touched is yielded unchanged, and the
 * provider's synchronization token is saved after each folder and at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    public partial class ExchangeContactsBackupFeature : BackupFeatureAkkaBase<ContactFolder, Contact>
    {
        /// <summary>
        /// Callers consume the result lazily, so no folder is processed until enumeration starts;
        /// synchronizedContainers must not be empty.
        /// </summary>
        public async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeFlatContainersStructure(ICloudTask task,
            IReadOnlyCollection<ProtectedObjectDetails> synchronizedContainers,
            User sourceAccount, SynchronizationToken synchronizationToken)
        {
            // The feature's top container comes first; the first of the list is required.
            var rootContainer = synchronizedContainers.First();

            // Holds cloud ids of every known container; each id is removed once a change produces
            // a container for it, so what remains is yielded untouched at the end. Duplicate ids
            // collapse into one entry.
            var existedContainerList = new HashSet<string>(synchronizedContainers.Select(c => c.ExternalSourceId));

            // The whole feed is read into a list first so that its count can be given to the
            // progress total before any folder is handled.
            List<ContactFolder> containers = await _providerBase
                .GetIncrementalChangesAsync(sourceAccount.Id, null, null, synchronizationToken, task.CancellationSource.Token).ToListAsync();

            // The user's default contact folder, whose container holds the containers of the other
            // folders.
            var cloudRootContactFolder =
                await _providerBase.GetEntityAsync(sourceAccount.Id, null, null, task.CancellationSource.Token);

            // Only a container directly under the top container and carrying the default folder's
            // cloud id counts as the existing root.
            var protectedRootContactFolder = synchronizedContainers.FirstOrDefault(container =>
                container.ParentGuid == rootContainer.Guid && container.ExternalSourceId == cloudRootContactFolder.Id);
                
            // A forced full backup always creates a fresh root container, even when one already
            // exists.
            if (task.Options.ForceFullBackup || protectedRootContactFolder == null)
            {
                var createdContainer = await CreateContainerAsync(task, rootContainer, cloudRootContactFolder.DisplayName,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cloudRootContactFolder.Id);

                // Without a root container no folder has a place to go, so the whole enumeration
                // stops here.
                if (createdContainer == null)
                {
                    throw new InvalidOperationException(
                        $"Can't create root contacts folder {cloudRootContactFolder.Id}");
                }

                protectedRootContactFolder = createdContainer;
                // The folder's change below then finds its container.
                synchronizedContainers = synchronizedContainers.Append(createdContainer).ToList();

                // Yielded before the folders so the caller gets the root before any child that
                // points at it.
                yield return protectedRootContactFolder;

                Logger.Information(
                    "{@containerType} '{@cloudContainerId}', action '{@action}', status completed",
                    ContainerType, protectedRootContactFolder.ExternalSourceId, Office365ChangeType.Add);
            }

            // The total is the number of changed folders only; the untouched containers yielded at
            // the end are not counted.
            _featureHelper.SetProgress(task, totalDirectories: containers.Count);

            foreach (var contactFolder in containers)
            {
                ProtectedObjectDetails createdContainer = null;

                // Any failure other than cancellation is only logged, leaving createdContainer
                // null, so the folder is reported as failed and the loop goes on to the next one.
                try
                {
                    task.CancellationSource.Token.ThrowIfCancellationRequested();

                    var synchronizedContainerById =
                        synchronizedContainers.FirstOrDefault(c => c.ExternalSourceId == contactFolder.Id);

                    // Finds a container of the folder's parent, skipping those that sit directly
                    // under the top container, such as the default folder's own container.
                    var anotherParentContainer = synchronizedContainers.Where(c => c.ExternalSourceId == contactFolder.ParentFolderId)
                        .FirstOrDefault(c => c.ParentGuid != protectedRootContactFolder.ParentGuid);
                    

                    if (task.Options.ForceFullBackup)
                    {
                        // The folder's own container is preferred; its parent's container is used
                        // only when the folder has none.
                        var containerToMove = synchronizedContainerById ?? anotherParentContainer;

                        // A container already under the default folder's container is left in
                        // place; a failed move throws and is caught below.
                        if (containerToMove != null && containerToMove.ParentGuid != protectedRootContactFolder.Guid)
                        {
                            if (await _cloudRestService.UpdateProtectedObjectAsync(containerToMove.Guid,
                                    new Selridor.DTO.Request.ProtectedObjectsPatchRequest { Parent = protectedRootContactFolder.Guid },
                                    task.CancellationSource.Token) != null)
                                Logger.Information(
                                    "Container '{@ContainerId}' moved to parent container '{@parentContainerId}', status completed",
                                    containerToMove.Guid, protectedRootContactFolder.Guid);
                            else
                                throw new InvalidOperationException(
                                    $"Can't move container {containerToMove.Guid} to parent container {protectedRootContactFolder.Guid}");
                        }

                        // The new container is created even when a move just happened, so one
                        // folder may end up with both.
                        createdContainer = await CreateContainerAsync(task, protectedRootContactFolder, contactFolder.DisplayName,
                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), contactFolder.Id);

                        if (createdContainer != null)
                            Logger.Information(
                                "{@containerType} '{@cloudContainerId}', action '{@action}', status completed",
                                ContainerType, createdContainer.ExternalSourceId, Office365ChangeType.Add);
                    }
                    else if (synchronizedContainerById == null)
                    {
                        // continue still runs the finally block, so the token is saved, but the
                        // folder is neither counted nor logged as failed.
                        if (string.IsNullOrWhiteSpace(contactFolder.DisplayName)) continue;

                        // A new folder is created under the root container, like every other folder,
                        // whether or not its parent is in the backup.
                        {
                            createdContainer = await CreateContainerAsync(task, protectedRootContactFolder, contactFolder.DisplayName,
                                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), contactFolder.Id);

                            if (createdContainer != null)
                                Logger.Information(
                                    "{@containerType} '{@cloudContainerId}', action '{@action}', status completed",
                                    ContainerType, createdContainer.ExternalSourceId, Office365ChangeType.Add);
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(contactFolder.ParentFolderId))
                    {
                        // An empty parent id marks a deleted folder. If removal fails,
                        // createdContainer stays null and the folder is logged as failed.
                        if (await RemoveContainerAsync(task, synchronizedContainerById, CancellationToken.None))
                        {
                            Logger.Information(
                                "{@containerType} '{@cloudContainerId}', action '{@action}', status 'completed'",
                                ContainerType, synchronizedContainerById.ExternalSourceId,
                                Office365ChangeType.Delete);
                            // The removed container is still yielded, flagged as deleted, so the
                            // caller learns of the removal.
                            synchronizedContainerById.Deleted = true;
                            createdContainer = synchronizedContainerById;
                        }
                    }
                    else if (!synchronizedContainerById.Name
                        .Equals(contactFolder.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A rename is handled as remove plus create; if removal fails, no new
                        // container is made.
                        var isRemoved = await RemoveContainerAsync(task, synchronizedContainerById, CancellationToken.None);

                        if (isRemoved)
                        {
                            Logger.Information(
                                "{@containerType} '{@cloudContainerId}', action '{@action}', status 'completed'",
                                ContainerType, synchronizedContainerById.ExternalSourceId, Office365ChangeType.Delete);

                            createdContainer = await CreateContainerAsync(task, protectedRootContactFolder, contactFolder.DisplayName,
                                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), contactFolder.Id);

                            if (createdContainer != null)
                                Logger.Information(
                                    "{@containerType} '{@cloudContainerId}', action '{@action}', status 'completed'",
                                    ContainerType, createdContainer.ExternalSourceId, Office365ChangeType.Add);
                        }
                    }
                    else
                    {
                        // A container with the same name is reused as is, or restored first when
                        // it was flagged as deleted.
                        createdContainer = synchronizedContainerById.Deleted
                            ? await UpdateContainerAsync(task, synchronizedContainerById.Guid, false, contactFolder.Id)
                            : synchronizedContainerById;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation skips the general handler and ends the enumeration instead of
                    // being logged as a folder failure.
                    throw;
                }
                catch (Exception exception)
                {
                    Logger.ErrorWithSource(exception, "has thrown an exception", nameof(ExchangeContactsBackupFeature),
                        nameof(SynchronizeFlatContainersStructure));
                }
                finally
                {
                    // Saved after every folder, including skipped and failed ones, so the next run
                    // resumes past them.
                    TrySetGlobalSynchronizationToken(_providerBase.SynchronizationToken);
                }

                if (createdContainer == null)
                {
                    // The logged action is Add for every failed folder, whatever the change was.
                    Logger.Error(
                        "{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'",
                        ContainerType, contactFolder.Id, Office365ChangeType.Add);
                    continue;
                }

                _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(successfulDirectories: 1));

                // Uses the cloud id, so a folder given a new container also clears its old entry.
                existedContainerList.Remove(createdContainer.ExternalSourceId);

                yield return createdContainer;
            }

            foreach (var externalSourceId in existedContainerList)
            {
                // If two containers share a cloud id, the first in the list is yielded.
                yield return synchronizedContainers.First(c => c.ExternalSourceId == externalSourceId);
            }


            // Saves the token once more after the loop, which also covers a feed with no changes
            // at all.
            TrySetGlobalSynchronizationToken(_providerBase.SynchronizationToken);
        }
    }
}
