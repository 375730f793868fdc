using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using JalveBex.Core.End;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    public partial class ExchangeContactsBackupFeature : BackupFeatureBase<ContactFolder, Contact>
    {
        /// <summary>
        /// Streams one protected container per contact folder, root first when it is created, then
        /// containers left untouched by the source. Folders that fail are logged and skipped, but
        /// cancellation still ends the whole stream.
        /// </summary>
        public async IAsyncEnumerable<SelridorRestCommunication.DTO.ProtectedObjectDetails> SynchronizeFlatContainersStructure(OfficeTaskDetails task,
            IReadOnlyCollection<SelridorRestCommunication.DTO.ProtectedObjectDetails> synchronizedContainers,
            User sourceAccount, SynchronizationToken synchronizationToken)
        {
            // First throws when no parentless container exists, so at least one synchronized root
            // is required even though the check below allows for a missing one.
            var rootContainer = synchronizedContainers.First(container => container.Parent == null);

            // Ids still in this set after the loop had no matching source change and are yielded
            // unchanged at the end.
            var existedContainerList = new HashSet<string>(synchronizedContainers.Select(c => c.ExternalSourceId));

            List<ContactFolder> containers = await _providerBase
                .GetIncrementalChangesAsync(sourceAccount.Id, null, null, synchronizationToken, task.CancellationSource.Token).ToListAsync();

            var cloudRootContactFolder =
                await _contactProvider.GetRootContactFolder(sourceAccount.Id, task.CancellationSource.Token);

            var protectedRootContactFolder = synchronizedContainers.FirstOrDefault(container => container.Parent == null);
                
            // A forced full backup always creates a fresh root, so every folder below is
            // re-created under it.
            if (task.Options.ForceFullBackup || protectedRootContactFolder == null)
            {
                var createdContainer = CreateContainer(task, rootContainer, cloudRootContactFolder.DisplayName,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cloudRootContactFolder.Id);

                if (createdContainer == null)
                {
                    throw new InvalidOperationException(
                        $"Can't create root contacts folder {cloudRootContactFolder.Id}");
                }

                protectedRootContactFolder = createdContainer;

                // The root is yielded before the child folders so that consumers see the parent
                // first.
                yield return protectedRootContactFolder;

                Logger.Information(
                    "{@containerType} '{@cloudContainerId}', action '{@action}', status completed",
                    ContainerType.Value, protectedRootContactFolder.ExternalSourceId, Office365ChangeType.Add);
            }

            // The total is the number of changed folders only; the untouched containers yielded at
            // the end are not counted in it.
            await Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId,
                totalCounter: new TotalCounter(null, null, containers.Count())), task.CancellationSource.Token);

            foreach (var contactFolder in containers)
            {
                _totalContainersCount.Next();

                SelridorRestCommunication.DTO.ProtectedObjectDetails createdContainer = null;

                try
                {
                    task.CancellationSource.Token.ThrowIfCancellationRequested();

                    var synchronizedContainerById =
                        synchronizedContainers.FirstOrDefault(c => c.ExternalSourceId == contactFolder.Id);

                    // A container matching the folder's parent id whose ParentId differs from the
                    // root's ParentId, meaning it sits below some root rather than beside it.
                    var anotherParentContainer = synchronizedContainers.Where(c => c.ExternalSourceId == contactFolder.ParentFolderId)
                        .FirstOrDefault(c => c.ParentId != protectedRootContactFolder.ParentId);
                    

                    if (task.Options.ForceFullBackup)
                    {
                        // The existing container for this folder wins; the parent match is used
                        // only when there is none.
                        var containerToMove = synchronizedContainerById ?? anotherParentContainer;

                        // Only containers that are not already under the new root are moved, so a
                        // repeated run does not move them again.
                        if (containerToMove != null && containerToMove.Parent.Guid != protectedRootContactFolder.Guid)
                        {
                            if (await _selridorRestService.MoveProtectedObjectToParentObject(containerToMove.Guid,
                                    protectedRootContactFolder.Guid))
                                Logger.Information(
                                    "Container '{@ContainerId}' moved to parent container '{@parentContainerId}', status completed",
                                    containerToMove.Guid, protectedRootContactFolder.Guid);
                            else
                                throw new InvalidOperationException(
                                    $"Can't move container {containerToMove.Guid} to parent container {protectedRootContactFolder.Guid}");
                        }

                        createdContainer = CreateContainer(task, protectedRootContactFolder, contactFolder.DisplayName,
                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), contactFolder.Id);

                        if (createdContainer != null)
                            Logger.Information(
                                "{@containerType} '{@cloudContainerId}', action '{@action}', status completed",
                                ContainerType.Value, createdContainer.ExternalSourceId, Office365ChangeType.Add);
                    }
                    else if (synchronizedContainerById == null)
                    {
                        // A folder with an empty or blank name is skipped without a failure log or
                        // a count.
                        if (string.IsNullOrWhiteSpace(contactFolder.DisplayName)) continue;

                        // A new folder that has a known parent in the backup is neither created
                        // nor yielded here.
                        if (anotherParentContainer == null)
                        {
                            createdContainer = CreateContainer(task, protectedRootContactFolder, contactFolder.DisplayName,
                                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), contactFolder.Id);

                            if (createdContainer != null)
                                Logger.Information(
                                    "{@containerType} '{@cloudContainerId}', action '{@action}', status completed",
                                    ContainerType.Value, createdContainer.ExternalSourceId, Office365ChangeType.Add);
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(contactFolder.ParentFolderId))
                    {
                        if (await RemoveContainerAsync(task, synchronizedContainerById, CancellationToken.None))
                        {
                            Logger.Information(
                                "{@containerType} '{@cloudContainerId}', action '{@action}', status 'completed'",
                                ContainerType.Value, synchronizedContainerById.ExternalSourceId,
                                Office365ChangeType.Delete);
                            // The removed container is still yielded, flagged as deleted, so
                            // consumers can record the deletion.
                            synchronizedContainerById.Deleted = true;
                            createdContainer = synchronizedContainerById;
                        }
                    }
                    else if (!synchronizedContainerById.Name
                        .Equals(contactFolder.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var isRemoved = await RemoveContainerAsync(task, synchronizedContainerById, CancellationToken.None);

                        if (isRemoved)
                        {
                            Logger.Information(
                                "{@containerType} '{@cloudContainerId}', action '{@action}', status 'completed'",
                                ContainerType.Value, synchronizedContainerById.ExternalSourceId, Office365ChangeType.Delete);

                            createdContainer = CreateContainer(task, protectedRootContactFolder, contactFolder.DisplayName,
                                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), contactFolder.Id);

                            if (createdContainer != null)
                                Logger.Information(
                                    "{@containerType} '{@cloudContainerId}', action '{@action}', status 'completed'",
                                    ContainerType.Value, createdContainer.ExternalSourceId, Office365ChangeType.Add);
                        }
                    }
                    else
                    {
                        // A matching container that was marked deleted is restored; otherwise it
                        // is kept as it is.
                        createdContainer = synchronizedContainerById.Deleted
                            ? UpdateContainer(task, synchronizedContainerById.Guid, false, contactFolder.Id)
                            : synchronizedContainerById;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that it is not swallowed by the general handler
                    // below.
                    throw;
                }
                catch (Exception exception)
                {
                    Logger.ErrorWithSource(exception, "has thrown an exception");
                }
                finally
                {
                    // Runs even on failure, so the token moves forward past folders that failed.
                    TrySetGlobalSynchronizationToken(_providerBase.SynchronizationToken);
                }

                // Also reached after a failed move, remove or create. Every such case is logged as
                // a failed Add.
                if (createdContainer == null)
                {
                    Logger.Error(
                        "{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'",
                        ContainerType.Value, contactFolder.Id, Office365ChangeType.Add);
                    continue;
                }

                _successContainersCount.Next();

                await Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId,
                    counter: new Counter(added: 1),
                    state: TaskStateType.RUNNING), task.CancellationSource.Token);

                // Drops the folder from the set of untouched containers so it is not yielded
                // twice.
                existedContainerList.Remove(createdContainer.ExternalSourceId);

                yield return createdContainer;
            }

            foreach (var externalSourceId in existedContainerList)
            {
                await Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId,
                    counter: new Counter(added: 1),
                    state: TaskStateType.RUNNING), task.CancellationSource.Token);

                yield return synchronizedContainers.First(c => c.ExternalSourceId == externalSourceId);
            }


            // Set once more after the trailing loop, so a run with no changed folders still stores
            // the latest token.
            TrySetGlobalSynchronizationToken(_providerBase.SynchronizationToken);
        }
    }
}
