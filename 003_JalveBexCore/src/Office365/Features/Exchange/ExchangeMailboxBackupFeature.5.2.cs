/*
 * Backs up one Exchange mailbox. Backup reads the mail folders, leaving out the one named "Deleted
 * Items". In the incremental case it compares each folder with the stored containers in
 * targetContainers and builds one change per folder. It then lists messages from the folders that
 * were added, deleted or moved, and processes them in chunks: each message change is sent to an
 * actor, and its metadata is pushed through _lightningClient. A forced or first backup instead
 * resets the folder sync state and fills targetContainers from a fresh folder delta. GetBackup
 * streams stored folders, their current messages and finally backupProjectTree, and
 * AddActionToMessage updates targetContainers for one message change.
 */
using Akka.Actor;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Provider;
using Microsoft.Graph;
using MimeKit;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using JalveBex.Core.Domain;
using JalveBex.Core.Domain.Extensions;
using JalveBex.Core.Infrastructure.WebClient;
using JalveBex.Core.Office365.Infrastructure;
using Microsoft.IdentityModel.Tokens;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
    {
        public override async Task Backup(Func<double, Tasks.ICloudTask, Task> updateProgress)
        {
            // Fetched once up front; later it marks direct children of that folder as removed. A
            // null result disables that check.
            var deletedItemFolderId = await _graphService.GetDeletedItemsFolderIdAsync(cancellationToken);

            // A missing ChildFolderCount becomes 0. The Graph additional data is kept because a
            // "removed" marker in it later decides whether a folder counts as deleted. The name
            // filter is an exact, case-sensitive match, and it runs each time sourceContainers is
            // enumerated.
            var sourceContainers = (await _graphService.GetMailFoldersAsync(cancellationToken).SelectAwait(async v => new FolderAdditionalData()
            {
                AdditionalData = v.GetAdditionalData(),
                Id = v.Id,
                DisplayName = v.DisplayName,
                ParentFolderId = v.ParentFolderId,
                ChildFolderCount = Convert.ToInt64(v.ChildFolderCount ?? 0)
            }).ToListAsync(cancellationToken)).Where(i => i.DisplayName != "Deleted Items");

            // Progress moves to 0.1 once the source folder list is in memory.
            await updateProgress(0.1, task);

            // Gets one entry per source folder in the incremental branch only; the full-backup
            // branch leaves it empty.
            var sourceContainersChanges = new List<Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>>();

            // Snapshot of the stored containers' Graph Ids, used below to sort folders into new
            // and existing. Contains on this list is a linear scan per folder.
            var folderList = targetContainers.Values.ToList();
            var folderIdList = folderList.Select(r => r.ExternalSourceId).ToList();

            // Full path: a forced full backup, or no stored delta token in Options.Extra.Delta.
            if (task.Options.ForceFullBackup || string.IsNullOrEmpty(task.Options.Extra.Delta))
            {
                await _graphApi.GetAccessTokenAsync(cancellationToken);

                // The MailFolder sync state is emptied before GetNextSyncStateToken reads
                // sourceContainers, so no earlier state feeds this full pass.
                _graphService.SetSyncStateFor(typeof(MailFolder).Name, string.Empty);

                var sourceContainerSyncState = _graphService.GetNextSyncStateToken(sourceContainers);

                Logger.Debug("Source container sync points: {@SourceContainerSyncState}", sourceContainerSyncState);

                // Item1 is the delta link, which is only logged; Item2 holds the folders.
                var sourceContainerDeltaState = await _graphService.GetMailFolderDeltaAsync(sourceContainerSyncState, cancellationToken);

                Logger.Debug("Source container delta link: {DeltaLink}", sourceContainerDeltaState.Item1);

                // The delta result is a separate listing, so the "Deleted Items" name filter has
                // to be applied again here.
                var sourceDeltaFolders = sourceContainerDeltaState.Item2.Where(i => i.DisplayName != "Deleted Items");

                await foreach (var folder in sourceDeltaFolders
                    .Select(r => r.AsFolderAdditionalData()))
                {
                    // TryAdd keyed by the Graph folder Id keeps an existing entry; a repeated Id
                    // is not overwritten.
                    targetContainers.TryAdd(folder.Id, _itemHelperProvider.GetItemHelper(ItemType.MailFolder).ConvertToCloudItem(task, folder));
                }
            }
            else
            {
                // A folder counts as removed when its additional data holds "removed" with a
                // non-null value whose lower-cased text is "true". For example "True" matches,
                // while a missing key, a null value or "false" does not.
                var deletedDirectories = sourceContainers.Where(i => i.AdditionalData is { Count: > 0 }
                                                                     && i.AdditionalData.TryGetValue("removed", out var removedObject)
                                                                     && removedObject is not null
                                                                     && removedObject.ToString()?.ToLower() == "true")
                    .Select(d => new FolderChangeAdditionalData()
                    {
                        AdditionalData = d.AdditionalData,
                        ParentFolderId = d.ParentFolderId,
                        Id = d.Id,
                        IsDeleted = true,
                        DisplayName = d.DisplayName
                    });

                // Existing folders are those not removed whose Id is already among the stored
                // containers. The three queries split sourceContainers without overlap: removed,
                // stored and live, unstored and live.
                var existsDirectories = sourceContainers.Where(i => !(i.AdditionalData is { Count: > 0 }
                                                                      && i.AdditionalData.TryGetValue("removed", out var removedObject)
                                                                      && removedObject is not null
                                                                      && removedObject.ToString()?.ToLower() == "true")
                    && folderIdList.Contains(i.Id))
                    .Select(d => new FolderChangeAdditionalData()
                    {
                        AdditionalData = d.AdditionalData,
                        ParentFolderId = d.ParentFolderId,
                        Id = d.Id,
                        IsDeleted = false,
                        DisplayName = d.DisplayName
                    });

                // New folders are live folders whose Id is unknown to targetContainers. A removed
                // folder always goes to deletedDirectories, whether or not it is stored.
                var newDirectories = sourceContainers.Where(i => !folderIdList.Contains(i.Id)
                                                                 && !(i.AdditionalData is { Count: > 0 }
                                                                      && i.AdditionalData.TryGetValue("removed", out var removedObject)
                                                                      && removedObject is not null
                                                                      && removedObject.ToString()?.ToLower() == "true"))
                    .Select(d => new FolderChangeAdditionalData()
                    {
                        AdditionalData = d.AdditionalData,
                        ParentFolderId = d.ParentFolderId,
                        Id = d.Id,
                        IsDeleted = false,
                        DisplayName = d.DisplayName
                    });

                // Lazy projection: the lambda runs only inside the foreach below, in the order
                // new, deleted, existing. An exception thrown for a missing parent therefore
                // surfaces there.
                IEnumerable<(FolderAdditionalData, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>)> directoryChanges = newDirectories.Concat(deletedDirectories).Concat(existsDirectories).Select(mailFolderChange =>
                {
                    // In this mode every folder becomes an Add under its live parent container.
                    // SingleOrDefault throws when several live containers carry the parent's Id,
                    // and a missing parent raises InvalidOperationException.
                    if(task.Options.ForceFullBackup)
                    {
                        var parent = targetContainers.Values.SingleOrDefault(c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                        if (parent == null)
                        {
                            Logger.Error("Containers: {@Containers}\nFolder: {@Folder}", targetContainers, mailFolderChange);
                            throw new InvalidOperationException($"Can't find parent with Id: '{mailFolderChange.ParentFolderId}' for folder with Id: '{mailFolderChange.Id}'");
                        }
                        return (new FolderAdditionalData()
                        {
                            Id = mailFolderChange.Id,
                            ParentFolderId = mailFolderChange.ParentFolderId,
                            DisplayName = mailFolderChange.DisplayName,
                            AdditionalData = mailFolderChange.AdditionalData
                        }, new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                        {
                            ChangeType = Office365ChangeType.Add,
                            Container = parent,
                            Item = new ProtectedObjectDetails()
                            {
                                ParentGuid = string.Empty,
                                Name = string.Empty,
                                Guid = string.Empty,
                                ExternalSourceId = string.Empty,
                                LastVersion = new ProtectedObjectVersionDetails()
                                {
                                    Guid = string.Empty
                                }
                            }
                        });
                    }

                    // Only a direct child of the deleted-items folder is caught here; a grandchild
                    // still has a different ParentFolderId.
                    Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> targetBackup;
                    bool isDeletedFolderChild = false;
                    if (deletedItemFolderId != null)
                    {
                        isDeletedFolderChild = mailFolderChange.ParentFolderId == deletedItemFolderId;
                    }

                    // Every stored container with this folder's Graph Id, deleted or not. In the
                    // live branch, more candidates are appended to this list.
                    var workingContainers =
                        targetContainers.Values.Where(c => c.ExternalSourceId == mailFolderChange.Id).ToList();
                    // Removed folders and direct children of the deleted-items folder are both
                    // handled as deletions.
                    if (mailFolderChange.IsDeleted || isDeletedFolderChild)
                    {
                        // Empty-string placeholder, used as the container for every change in this
                        // branch.
                        ProtectedObjectDetails removedContainer = new ProtectedObjectDetails()
                        {
                            ExternalSourceId = string.Empty,
                            Guid = string.Empty,
                            Name = string.Empty,
                            ParentGuid = string.Empty,
                            LastVersion = new ProtectedObjectVersionDetails()
                            {
                                Guid = string.Empty
                            }
                        };

                        if (workingContainers.Any())
                        {
                            var existDeletedContainers = workingContainers.FindAll(v => v.Deleted);
                            // When every matching container is already deleted there is nothing
                            // left to remove, so the change is None.
                            if (workingContainers.Count == existDeletedContainers.Count)
                            {
                                targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                {
                                    ChangeType = Office365ChangeType.None,
                                    Container = removedContainer,
                                    Item = removedContainer
                                };
                            }
                            else
                            {
                                var workingContainerDetails = workingContainers.Where(v => !v.Deleted).ToList();
                                // More than one live copy with the same Graph Id: a single Delete
                                // carries all of them in Items, and a warning is logged. Otherwise
                                // the lone live copy becomes the deleted Item.
                                if (workingContainerDetails.Count > 1)
                                {
                                    Logger.WarningWithSource("Found duplicate entry for object with ExternalSourceId: {id}", nameof(ExchangeCalendarsBackupFeature), "AddActionToMailFolder", mailFolderChange.Id);
                                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                    {
                                        ChangeType = Office365ChangeType.Delete,
                                        Container = removedContainer,
                                        Item = removedContainer,
                                        Items = workingContainerDetails
                                    };
                                }
                                else
                                {
                                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                    {
                                        ChangeType = Office365ChangeType.Delete,
                                        Container = removedContainer,
                                        Item = workingContainerDetails.FirstOrDefault() ?? new ProtectedObjectDetails()
                                        {
                                            ParentGuid = string.Empty,
                                            Name = string.Empty,
                                            Guid = string.Empty,
                                            ExternalSourceId = string.Empty,
                                            LastVersion = new ProtectedObjectVersionDetails()
                                            {
                                                Guid = string.Empty
                                            }
                                        }
                                    };
                                }
                            }
                        }
                        else
                        {
                            // No stored container with this Id: nothing to delete, so the change
                            // is None.
                            targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                            {
                                ChangeType = Office365ChangeType.None,
                                Container = removedContainer,
                                Item = removedContainer
                            };
                        }
                    }
                    else
                    {
                        ProtectedObjectDetails parent;
                        try
                        {
                            // SingleOrDefault throws when two or more live containers share the
                            // parent's Graph Id. That case is caught below.
                            parent = targetContainers.Values.SingleOrDefault(c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                        }
                        catch (Exception e)
                        {
                            Logger.WarningWithSource(e, "Can't get unique parent folder with Id: '{ContainerId}'. {FieldName}: {@Containers}", nameof(ExchangeMailboxBackupFeature), "AddActionToMailFolder", mailFolderChange.ParentFolderId ?? "N/A", "targetContainers", targetContainers);
                            // Fallback for duplicate parents: take the live one with the newest
                            // LastVersion.CreationDate.
                            parent = targetContainers.Values.OrderByDescending(o => o.LastVersion.CreationDate)
                                .FirstOrDefault(c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                        }

                        // No live parent: the whole change enumeration stops with this exception,
                        // after the containers and the folder are logged.
                        if (parent == null)
                        {
                            Logger.Error("Containers: {@Containers}\nFolder: {@Folder}", targetContainers, mailFolderChange);
                            throw new InvalidOperationException($"Can't find parent with Id: '{mailFolderChange.ParentFolderId}' for folder with Id: '{mailFolderChange.Id}'");
                        }

                        // Also matches stored containers with a different Graph Id but the same
                        // name under the same parent Guid. This lets a folder recreated under a
                        // new Id pair with its old container.
                        workingContainers.AddRange(targetContainers.Values
                            .Where(c => c.ExternalSourceId != mailFolderChange.Id && c.Name == mailFolderChange.DisplayName && c.ParentGuid == parent.Guid));

                        if (workingContainers.Any())
                        {
                            ProtectedObjectDetails target;
                            // Target choice: a single candidate is used as is. If all candidates
                            // are deleted, the first one with matching name and parent is taken;
                            // this can be null when the only candidates matched by Id, which leads
                            // to an Add. Otherwise the first live candidate is used.
                            if (workingContainers.Count == 1)
                            {
                                target = workingContainers.First();
                            }
                            else if (workingContainers.All(v => v.Deleted))
                            {
                                target = workingContainers.FirstOrDefault(v => v.ParentGuid == parent.Guid && v.Name == mailFolderChange.DisplayName);
                            }
                            else
                            {
                                target = workingContainers.FirstOrDefault(v => !v.Deleted);
                            }

                            // No usable target, so the folder is backed up as a new container
                            // under parent.
                            if (target == null)
                            {
                                targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                {
                                    ChangeType = Office365ChangeType.Add,
                                    Container = parent,
                                    Item = new ProtectedObjectDetails()
                                    {
                                        Guid = string.Empty,
                                        ExternalSourceId = string.Empty,
                                        Name = string.Empty,
                                        ParentGuid = string.Empty,
                                        LastVersion = new ProtectedObjectVersionDetails()
                                        {
                                            Guid = string.Empty
                                        }
                                    }
                                };
                            }
                            else if (!target.Deleted && target.Name == mailFolderChange.DisplayName && target.ParentGuid == parent.Guid && target.ExternalSourceId == mailFolderChange.Id)
                            {
                                targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                {
                                    ChangeType = Office365ChangeType.None,
                                    Container = parent,
                                    Item = target
                                };
                            }
                            else if (target.ExternalSourceId == mailFolderChange.Id)
                            {
                                // Same Id and name under another parent: a Move to the live
                                // container with the new parent's Id. First cannot miss, because
                                // parent was found with the same condition.
                                if (target.Name == mailFolderChange.DisplayName && target.ParentGuid != parent.Guid)
                                {
                                    var container = targetContainers.Values.First(c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                    {
                                        ChangeType = Office365ChangeType.Move,
                                        Container = container,
                                        Item = target
                                    };
                                }
                                else if (target.Name != mailFolderChange.DisplayName && target.ParentGuid == parent.Guid)
                                {
                                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                    {
                                        ChangeType = Office365ChangeType.Rename,
                                        Container = parent,
                                        Item = target
                                    };
                                }
                                else
                                {
                                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                    {
                                        ChangeType = Office365ChangeType.Move | Office365ChangeType.Rename,
                                        Container = parent,
                                        Item = target
                                    };
                                }
                            }
                            else
                            {
                                // Matched only by name and parent under a different Graph Id, for
                                // example a folder recreated with a new Id: the old container is
                                // updated and undeleted.
                                targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                                {
                                    ChangeType = Office365ChangeType.Update | Office365ChangeType.Undelete,
                                    Container = parent,
                                    Item = target
                                };
                            }
                        }
                        else
                        {
                            // No candidate at all: a plain Add under the resolved parent.
                            targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                            {
                                ChangeType = Office365ChangeType.Add,
                                Container = parent,
                                Item = new ProtectedObjectDetails()
                                {
                                    Guid = string.Empty,
                                    ExternalSourceId = string.Empty,
                                    Name = string.Empty,
                                    ParentGuid = string.Empty,
                                    LastVersion = new ProtectedObjectVersionDetails()
                                    {
                                        Guid = string.Empty
                                    }
                                }
                            };
                        }
                    }
                    // The folder data is rebuilt without ChildFolderCount and paired with the
                    // chosen change.
                    return (new FolderAdditionalData()
                    {
                        Id = mailFolderChange.Id,
                        ParentFolderId = mailFolderChange.ParentFolderId,
                        DisplayName = mailFolderChange.DisplayName,
                        AdditionalData = mailFolderChange.AdditionalData
                    }, targetBackup);
                });

                // Enumerating here runs the lambda above for each folder. CreateBackupContainers
                // turns each pair into the stored change.
                foreach (var change in directoryChanges)
                {
                    sourceContainersChanges.Add(_itemHelperProvider.GetItemHelper(ItemType.MailFolder).CreateBackupContainers(change));
                }
            }

            List<MessageItem> sourceMessages = new List<MessageItem>();
            // Full mode reads messages from every folder change. Incremental mode reads only from
            // changes whose type is exactly Delete, Add or Move, so a combined Move | Rename is
            // skipped. The non-short-circuit | gives the same result as || here.
            foreach (var folder in task.Options.ForceFullBackup
                ? sourceContainersChanges.Select(sc => sc.Item).ToList()
                : sourceContainersChanges.Where(c => c.ChangeType == Office365ChangeType.Delete | c.ChangeType == Office365ChangeType.Add | c.ChangeType == Office365ChangeType.Move)
                    .Select(sc => sc.Item).ToList())
            {
                // Each folder's mail is listed in full. A message without LastModifiedDateTime
                // throws at the ! access. Sorting puts default timestamps first (key 0) and then
                // oldest first; for example default, 10:05, 09:00 becomes default, 09:00, 10:05.
                // Order holds only within one folder.
                var messages = (await _graphService.GetMailsAsync(folder.ExternalSourceId, cancellationToken)
                    .ToListAsync(cancellationToken))
                    .Select(m => new MessageItem()
                    {
                        Id = m.Id,
                        AdditionalData = m.AdditionalData,
                        LastModifiedTime = m.LastModifiedDateTime!.Value,
                        Size = m.Size ?? 0,
                        HasAttachments = m.HasAttachments ?? false,
                        IsDeliveryReceiptRequested = m.IsDeliveryReceiptRequested,
                        IsDraft = m.IsDraft,
                        IsRead = m.IsRead,
                        IsReadReceiptRequested = m.IsReadReceiptRequested,
                        ODataType = m.ODataType,
                    })
                    .OrderBy(m => m.LastModifiedTime == default ? 0 : 1)
                    .ThenBy(m => m.LastModifiedTime);

                sourceMessages.AddRange(messages);
            }

            // Maps stored item Guid to name and size. MessagesTryGetNonExists fills it, and it is
            // cleared after each chunk's metadata push.
            var targetMessages = new ConcurrentDictionary<string, MessageItem>();

            initialized = true;

            // Chunk size scales with cores; for example 8 processors give chunks of 80 messages.
            // Each chunk's metadata is fully handled before the next chunk starts.
            var sourceMessagesChunk = sourceMessages.PartitionBy(Environment.ProcessorCount * 10);
            foreach (var chunk in sourceMessagesChunk)
            {
                var testChanges = new ConcurrentBag<Office365ItemChange<ProtectedObjectDetails, MessageItem>>();
                ConcurrentBag<ValueTask> workers = new ConcurrentBag<ValueTask>();

                // Each loop body only starts MoveAsync and stores its ValueTask, with parallelism
                // capped by the actor-system setting. The callback builds the message change,
                // records it in testChanges, and waits for the upload actor to acknowledge a
                // one-item list.
                Parallel.ForEach(chunk, Context.System.Settings.MaxActorsPerMessageForParallelOperation, message =>
                {
                    workers.Add(message.MoveAsync(targetContainers, async (oldMessageChanges) =>
                        {
                            var messageChange = _itemHelperProvider.GetItemHelper(ItemType.MailMessage).CreateChanges(oldMessageChanges);
                            testChanges.Add(messageChange);
                            await _sentToExchangeItemChangesActor.Ask<MessageAck>(new ExchangeOffice365ItemListForUpload()
                            {
                                Items = [messageChange]
                            }, cancellationToken: cancellationToken);
                        },
                        cancellationToken));
                });

                // The ValueTasks are awaited once each, only after Parallel.ForEach has returned,
                // so every move of the chunk has finished before metadata is sent.
                foreach (var worker in workers)
                {
                    await worker;
                }

                // Only the changes collected during this chunk are passed on.
                await SendItemsMetadata(testChanges);
            }

            // Pushes metadata for one chunk's changes. It reports failures to the error actor,
            // queues successful items, and re-fetches messages whose size came back as zero so
            // they can be re-sent.
            async Task SendItemsMetadata(IEnumerable<Office365ItemChange<ProtectedObjectDetails, MessageItem>> list)
            {
                // Messages that need a fresh Graph read; they are refreshed and possibly re-sent
                // at the end of this method.
                List<MessageItem> remainItems = [];

                // Lists the stored non-folder items of this backup and records each in
                // targetMessages. It drops matching entries, then sorts the rest. Every size-zero
                // entry ends in remainItems; when a stored copy has a non-zero size, the mail is
                // fetched first. A non-zero entry is yielded when the source still has the message
                // or a stored copy has a non-zero size. Otherwise it goes to remainItems.
                async IAsyncEnumerable<(ProtectedObjectDetails Item, MessageItem Model, Office365ChangeType ChangeType, string MetadataAction)> MessagesTryGetNonExists(
                    List<(ProtectedObjectDetails Item, MessageItem Model, Office365ChangeType ChangeType, string MetadataAction)> current)
                {
                    Dictionary<string,(ProtectedObjectDetails Item, MessageItem Model, Office365ChangeType ChangeType, string MetadataAction)>
                        currentItems = new(current.ToDictionary(c => c.Item.Guid, c => c));
                    await foreach (var remain in _lightningClient.GetBackupItemListAsync($"$filter=parentItemVersionGuid eq '{task.BackupGuid}' and itemType ne 'Folder'", guid: task.BackupGuid))
                    {
                        targetMessages.TryAdd(remain.Guid, new MessageItem() { Id = remain.Name, Size = remain.LastHistoryItem.Size });
                        currentItems.Remove(remain.Guid);
                    }

                    foreach (var value in currentItems.Values)
                    {
                        if (value.Model.Size == 0)
                        {
                            if (sourceMessages.Any(s => s.Id == value.Model.Id))
                            {
                                remainItems.Add(value.Model);
                                continue;
                            }
                            else if (targetMessages.TryGetValue(value.Item.Guid, out var tv))
                            {
                                if (tv.Size == 0)
                                {
                                    remainItems.Add(value.Model);
                                    continue;
                                }
                                else
                                {
                                    await _graphService.GetMailAsync(value.Model.Id, cancellationToken);
                                }
                            }
                        }
                        else if (sourceMessages.Any(s => s.Id == value.Model.Id))
                        {
                            yield return value;
                            continue;
                        }
                        else if (targetMessages.TryGetValue(value.Item.Guid, out var tv))
                        {
                            if (tv.Size == 0)
                            {
                                remainItems.Add(value.Model);
                            }
                            else
                            {
                                yield return value;
                            }

                            continue;
                        }
                        
                        remainItems.Add(value.Model);
                    }
                }

                // Drops None changes and clears the Aggregated flag; for example Add | Aggregated
                // becomes Add. The metadata action comes from the lower-cased item type name and
                // that change type. filesMetadata is a query, so each later use runs these Selects
                // again.
                var filesMetadata = list.Where(c => c.ChangeType != Office365ChangeType.None).EnsureBackupContainers(_graphApi.AddProperties).Select(change => (change.Container, change.Item, ChangeType: change.ChangeType & ~Office365ChangeType.Aggregated))
                    .Select(change => (change.Container, change.Item, change.ChangeType, MetadataAction: GetMetadataAction(change.Item.GetType().Name.ToLowerInvariant(), change.ChangeType)));

                var filesMetadataResult = await filesMetadata.Select(d =>
                {
                    // Skipped when the history item Guid already equals the metadata action, or when
                    // a size-zero source would overwrite a non-empty stored copy.
                    if (d.Item1.LastHistoryItem.Guid == d.MetadataAction || d.Item2.Size == 0 && (targetMessages.TryGetValue(d.Item1.Guid, out var tv) && tv.Size != 0))
                    {
                        Logger.Warning("Skip send metadata for duplicate {Item}", d.Item2.Id);
                        return (d.Item1, d.Item2, d.ChangeType, d.MetadataAction, default, Skipped: true, default(Exception));
                    }

                    // The file is named after the message Id plus ".eml". The timestamp is Unix
                    // milliseconds of the UTC modification time; for example one second after the
                    // epoch gives 1000.
                    return (d.Item1, d.Item2, d.ChangeType, d.MetadataAction,
                        new FileMetadataRequest(
                            d.Item2.Id,
                            $"{d.Item2.Id}.eml",
                        d.Item1.Guid,
                            ItemType,
                        string.Empty,
                        new DateTimeOffset(d.Item2.LastModifiedTime.ToUniversalTime()).ToUnixTimeMilliseconds(),
                        null,
                        CreateMetadata(d.Item2)),
                        Skipped: false, default(Exception));
                }).WithRetry(3).HandleStream(_lightningClient.BackupItemPushMetadataAsync, _ => MessagesTryGetNonExists(filesMetadata.ToList()))
                .ToArrayAsync(cancellationToken);

                // Failed entries are those with an exception that were not deliberately skipped.
                var failed = filesMetadataResult.Where(r => r.Exception != null && !r.Skipped).Select(r => (r.Item1, r.Item2, r.ChangeType, r.MetadataAction, r.Exception)).ToList();
                // The error stream is fed by entries that have a metadata action. The matching
                // failure is found by Guid; when none matches, file is default, no error is
                // logged, and the error actor gets null fields.
                await failed.OnReceiveError(_lightningClient, _ => filesMetadata.Where(i => i.MetadataAction is not null).ToAsyncEnumerable())
                    .HandleStream((lightningFile, exception) =>
                    {
                        var file = failed.FirstOrDefault(f => f.Item1.Guid == lightningFile.Guid);
                        if (file != default)
                        {
                            Logger.Error(exception, "Can't upload metadata for {Item}", file.Item2.Id);
                        }

                        _errorItemChangesActor.Tell(new ArchiveErrorJalveBexItem(new ProtectedObjectDetails() { Guid = lightningFile.Guid, BackupGuid = lightningFile.BackupGuid, Name = lightningFile.Name }, file.Item2, file.ChangeType, file.MetadataAction, file.Exception));
                    })
                    .ToArrayAsync(cancellationToken);

                // Successful, non-skipped entries. Except also removes duplicate tuples, so an
                // entry repeated with equal values is queued once.
                var uploaded = filesMetadataResult.Except(filesMetadataResult.Where(r => r.Exception != null)).Where(r=>!r.Skipped).Select(r => (r.Item1, r.Item2, r.ChangeType, r.MetadataAction)).ToList();

                // Each uploaded item is queued for content upload, and its error record is
                // cleared. Both Tells are fire-and-forget.
                await uploaded.WithRetry(3, r => MessagesTryGetNonExists(r.ToList()))
                    .HandleStream(async ev =>
                    {
                        _sentToQueueActor.Tell(new JalveBexItem(ev.Item1, ev.Item2, ev.ChangeType, ev.MetadataAction, ItemType.MailMessage));
                        _errorItemChangesActor.Tell(new DeleteCompletedJalveBexItem(ev.Item1, ev.Item2, ev.ChangeType, ev.Item1.Guid));
                        using var loggerScope = Logger.BeginScope("{@BackupMessageItem}", new { ev.Item2.Id, ev.Item2.Size });
                        Logger.Information("Sent metadata for {Item} operation {Action}", ev.Item2.Id, ev.ChangeType);
                    })
                    .ToArrayAsync(cancellationToken);

                // Cleared here so the next chunk starts without this chunk's stored-item view.
                targetMessages.Clear();
                // Refreshes each remaining model in place from Graph. A null message leaves the
                // model as it was; otherwise LastModifiedDateTime, Size and HasAttachments must
                // all be present.
                await remainItems.ToAsyncEnumerable().HandleStream(async model =>
                {
                    var message = await _graphService.GetMailAsync(model.Id, cancellationToken);
                    if (message is not null)
                    {
                        model.LastModifiedTime = message.LastModifiedDateTime!.Value;
                        model.Size = message.Size!.Value;
                        model.HasAttachments = message.HasAttachments!.Value;
                    }
                })
                    .WithRetry(3)
                    .ToArrayAsync(cancellationToken);


                foreach (var item in list)
                {
                    // Only changes whose message ended up in remainItems are reconsidered, matched
                    // by message Id.
                    var found = remainItems.Find(i => i.Id == item.Item.Id);
                    if (found != null)
                    {
                        // Only these exact flag combinations go on; any other value, such as
                        // Delete alone or Add | Move, skips the change.
                        switch (item.ChangeType)
                        {
                            case Office365ChangeType.Add:
                            case Office365ChangeType.Add | Office365ChangeType.Update:
                            case Office365ChangeType.Add | Office365ChangeType.Update | Office365ChangeType.Undelete:
                            case Office365ChangeType.Add | Office365ChangeType.Undelete:
                            case Office365ChangeType.Add | Office365ChangeType.Rename:
                            case Office365ChangeType.Add | Office365ChangeType.Rename | Office365ChangeType.Undelete:
                            case Office365ChangeType.Update:
                            case Office365ChangeType.Update | Office365ChangeType.Delete:
                            case Office365ChangeType.Update | Office365ChangeType.Move:
                            case Office365ChangeType.Rename:
                            case Office365ChangeType.Rename | Office365ChangeType.Delete:
                            case Office365ChangeType.Rename | Office365ChangeType.Update:
                            case Office365ChangeType.Rename | Office365ChangeType.Update | Office365ChangeType.Move:
                            case Office365ChangeType.Rename | Office365ChangeType.Update | Office365ChangeType.Undelete:
                            case Office365ChangeType.Move:
                            case Office365ChangeType.Move | Office365ChangeType.Rename:
                            case Office365ChangeType.Undelete:
                                break;
                            default:
                                continue;
                        }

                        // A stored copy with a non-zero size under this container is kept as is. A
                        // missing copy or a size of zero leads to a re-send.
                        var test = _lightningClient.GetFileMetadataAsync(found.Id, item.Container.Guid, cancellationToken).Result;
                        if (test != null && test.Size != 0)
                        {
                            continue;
                        } 
                        
                        // The change is re-sent with size zero and a default time. This mutates
                        // the same change object that testChanges holds.
                        item.Item.Size = 0;
                        item.Item.LastModifiedTime = default;
                        await _sentToExchangeItemChangesActor.Ask<MessageAck>(new ExchangeOffice365ItemListForUpload()
                        {
                            Items = [item]
                        }, cancellationToken: cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Streams folders, then messages, then backupProjectTree. When Options.Extra holds a
        /// parsable ToDate it runs once per stored history item; otherwise it runs once over a
        /// folder delta built from filter.
        /// </summary>
        public override async IAsyncEnumerable<ProtectedObjectDetails> GetBackup(ProtectedObjectDetails container, string filter = "", DateTimeOffset? backupStart = null, DateTimeOffset? backupEnd = null, bool readOnly = false, SearchQuery? searchQuery = null)
        {
            // Read-only never excludes. Without a search query, an item is excluded when its path
            // does not start with directoryPath. With a query, an empty directoryPath never
            // excludes; for example "" with a query keeps every item.
            bool ShouldExclude(ProtectedObjectDetails item, string directoryPath, bool readOnly, SearchQuery? searchQuery)
            {
                if (readOnly)
                {
                    return false;
                }
                
                return searchQuery is null ? !item.GetDirectoryPath().StartsWith(directoryPath) : directoryPath!= string.Empty && !item.GetDirectoryPath().StartsWith(directoryPath);
            }

            // Captured by ProcessContainers and shared across its calls, so the first folder or
            // message yielded in the whole stream sets it.
            HistoryItem? createFirst = null;

            // Yields deleted folders first, then live folders, then messages, and ends with
            // backupProjectTree stamped with the delta link and timing.
            async IAsyncEnumerable<ProtectedObjectDetails> ProcessContainers(Task<(string, IAsyncEnumerable<MailFolder>)> containerTask, bool readOnlyContainer)
            {
                ProtectedObjectDetails? externalList;
                ProtectedObjectDetails? externalItem;

                (string? containerDeltaLink, var containers) = await containerTask;
                // All folders are converted before anything is yielded, so the deleted and live
                // passes read the same array.
                var containersResult = await containers.Select(_itemHelperProvider.GetItemHelper(ItemType.MailFolder).ConvertToProtectedObject).ToArrayAsync();

                foreach (var folder in containersResult.Where(c => c.Deleted))
                {
                    createFirst ??= folder.Creation;
                    if (readOnly && folder.LastVersion == null)
                    {
                        folder.LastVersion = new ProtectedObjectVersionDetails()
                        {
                            Guid = folder.Guid,
                            CreationDate = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                        };
                    }
                    yield return folder;
                }

                foreach (var folder in containersResult.Where(c => !c.Deleted))
                {
                    createFirst ??= folder.Creation;
                    if (readOnly && folder.LastVersion == null)
                    {
                        folder.LastVersion = new ProtectedObjectVersionDetails()
                        {
                            Guid = folder.Guid,
                            CreationDate = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                        };
                    }
                    yield return folder;
                }

                
                // Messages come from live folders, plus deleted folders whose ParentGuid equals
                // subFolderId. SelectMany lists each folder's mail in turn.
                await foreach (var message in containersResult.Where(f => (!f.Deleted || f.ParentGuid == subFolderId) && !ShouldExclude(f, f.GetDirectoryPath(), readOnlyContainer || readOnly, searchQuery))
                    .ToAsyncEnumerable().SelectMany(folder =>
                        _graphService.GetMailsAsync(folder.ExternalSourceId, cancellationToken)))
                {
                    (externalList, externalItem) = await _itemHelperProvider.GetItemHelper(ItemType.MailMessage).ConvertToProtectedObject((message,cancellationToken));
                    createFirst ??= externalItem!.Creation;
                    // The list entry is yielded only when the item was created at or after
                    // backupStart, or when there is no start. The item itself is always yielded.
                    if (backupStart == null || externalItem!.Creation! >= backupStart.Value.ToUnixTimeMilliseconds())
                    {
                        yield return externalList;
                    }

                    yield return externalItem;
                }
                // An empty folder list leaves the kind unchanged unless there is no backupStart.
                if (backupStart == null || containersResult.Length > 0 && DateTimeOffset.FromUnixTimeMilliseconds(containersResult[0].LastVersion.CreationDate) >= backupStart.Value)
                {
                    backupProjectTree.Kind = ProtectedObjectKind.do_not_use_4;
                }
                // Elapsed milliseconds since the tree's CreationDate.
                backupProjectTree.Ticks = DateTimeOffset.Now.ToUnixTimeMilliseconds() - backupProjectTree.CreationDate;
                // Drops a leading '?' from the delta link; for example "?x" becomes "x". In the
                // ToDate branch the link is empty.
                backupProjectTree.DeltaToken = containerDeltaLink.TrimStart('?');
                // When nothing was yielded, the tree keeps its own Creation.
                backupProjectTree.Creation = createFirst ?? backupProjectTree.Creation;
                backupProjectTree.NativeId = task.ProtectedObject.NativeId;
                backupProjectTree.Name = task.ProtectedObject.Name;
                yield return backupProjectTree;
            }


            // ToDate must be stored as a string that DateTimeOffset.TryParse accepts; otherwise
            // the delta branch runs.
            if (task.Options.Extra.TryGetValue(nameof(BackupOptionsModel.ToDate), out var toDateObject)
                && DateTimeOffset.TryParse((string?)toDateObject ?? string.Empty, out var toDate))
            {
                var selectedHistoryItem = string.Empty;
                // With a ProtectedObjectDetails option, history is read starting from that
                // object's last version Guid; without one, the selection stays empty.
                if (task.Options.Extra.TryGetValue(nameof(ProtectedObjectDetails), out var protectedObjectObject))
                {
                    var protectedObject = (ProtectedObjectDetails?)protectedObjectObject;
                    selectedHistoryItem = protectedObject!.LastVersion.Guid!;
                }

                await foreach (var historyItem in _lightningClient.GetBackupHistoryItems(task.BackupGuid!,
                                   selectedHistoryItem: selectedHistoryItem,
                                   itemGuid: container.Guid,
                                   backupStart: toDate.ToUnixTimeMilliseconds()))
                {
                    // The first full listing only fills targetContainers keyed by
                    // ExternalSourceId, and only when it succeeds. A second listing, limited to
                    // the history item's folder and its direct children, is what gets processed.
                    // The delta link is empty.
                    var containersTask = _graphService.GetMailFoldersAsync(cancellationToken)
                                    .SelectAwait(_itemHelperProvider.GetItemHelper(ItemType.MailFolder).ConvertToCloudItem)
                                    .ToListAsync(cancellationToken).AsTask()
                                    .ContinueWith(o =>
                                    {
                                        if (o.Exception == null)
                                        {
                                            Parallel.ForEach(o.Result, f => targetContainers.TryAdd(f.ExternalSourceId, f));
                                        }

                                        return ("", _graphService.GetMailFoldersAsync(cancellationToken).Where(c => c.Id == historyItem.ExtendedInfo!.ExternalSourceId || c.ParentFolderId == historyItem.ExtendedInfo!.ExternalSourceId));
                                    });

                    var directoryPath = historyItem.FileName!;
                    // The read-only flag makes ShouldExclude keep every folder.
                    await foreach (var item in ProcessContainers(containersTask, true))
                    {
                        yield return item;
                    }
                }
            }
            else
            {
                // Folder delta from the filter string. Its delta link becomes the tree's
                // DeltaToken.
                var containersTask = _graphService.GetMailFolderDeltaAsync(filter, cancellationToken);

                await foreach (var item in ProcessContainers(containersTask, false))
                {
                    yield return item;
                }
            }

            
        }

        public override IAsyncEnumerable<AkkaStorageObject> GetBackupItem(ProtectedObjectDetails protectedObject)
        {
            // Reads the stored item by its last version Guid, its backup Guid and its own Guid.
            return _lightningClient.GetBackupItemAsync(protectedObject.LastVersion.Guid, protectedObject.BackupGuid, protectedObject.Guid);
        }

        private async Task AddActionToMessage(ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers, Office365ItemChange<MessageItem, MessageItem> changes)
        {
            var message = changes.Item;
            // None and Update changes leave targetContainers untouched. The non-short-circuit |
            // gives the same result as ||.
            if (changes.ChangeType == Office365ChangeType.None | changes.ChangeType == Office365ChangeType.Update)
            {
                return;
            }
            Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> targetBackup;
            ProtectedObjectDetails? target;
            // Any value under "removed" counts for messages, unlike folders, which need "true". A
            // removed message's entry is dropped from targetContainers by its Id.
            if (message.AdditionalData is { Count: > 0 } && message.AdditionalData.TryGetValue("removed", out var removedObject))
            {
                if (targetContainers.TryRemove(message.Id, out target))
                {
                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                    {
                        ChangeType = Office365ChangeType.Delete | Office365ChangeType.Update,
                        Container = targetContainers.TryGetValue(message.ParentFolderId ?? string.Empty, out var removedParent) ? targetContainers.Values.SingleOrDefault(c => c.ExternalSourceId == removedParent.ExternalSourceId) : null,
                        Item = target
                    };

                }

                return;
            }

            // parent is null when the parent folder is unknown; the change then has no container.
            var parent = targetContainers.ContainsKey(message.ParentFolderId!) ? targetContainers[message.ParentFolderId!] : null;
            if (targetContainers.TryGetValue(message.Id, out target))
            {
                // A known message is an Update when its stored ParentGuid equals the parent's
                // Guid, and an Update | Move otherwise. A null ParentGuid with no parent also
                // counts as equal.
                if (target.ParentGuid == parent?.Guid)
                {
                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                    {
                        ChangeType = Office365ChangeType.Update,
                        Container = parent,
                        Item = target
                    };
                }
                else
                {
                    targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                    {
                        ChangeType = Office365ChangeType.Update | Office365ChangeType.Move,
                        Container = parent == null ? null : targetContainers.Values.SingleOrDefault(c => c.ExternalSourceId == parent.ExternalSourceId),
                        Item = target
                    };
                }
            }
            else
            {
                // An unknown message gets a placeholder item that carries only its Graph Id.
                targetBackup = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>()
                {
                    ChangeType = Office365ChangeType.Add,
                    Container = parent == null ? null : targetContainers.Values.SingleOrDefault(c => c.ExternalSourceId == parent.ExternalSourceId),
                    Item = new ProtectedObjectDetails()
                    {
                        ExternalSourceId = message.Id,
                        Guid = string.Empty,
                        Name = string.Empty,
                        ParentGuid = string.Empty,
                        LastVersion = new ProtectedObjectVersionDetails()
                        {
                            Guid = string.Empty
                        }
                    }
                };
            }

            // Stores the resolved item under the message Id. A new message leaves its placeholder
            // there, so the next call finds it.
            targetContainers[message.Id] = targetBackup.Item;
        }
    }
}
