/*
 * Turns a batch of mailbox folder changes into planned backup actions by matching each change
 * against the stored container records in targetContainers. Each change is looked up by its own
 * external id, by its parent's external id and, where needed, by name under the same parent. The
 * result is one Office365ItemChange whose ChangeType is Add, None, Delete, Move, Rename, or a flag
 * combination of these. The stored records are only read, never modified. The returned dictionary
 * pairs a copy of the folder data with its change and is keyed by folder Id, so two changes with
 * the same Id make ToDictionary throw.
 */
#region

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using JalveBex.Core.Cloud;
using JalveBex.Core.Data;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Tasks;

using Microsoft.Graph;

using Serilog;

#endregion

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
    /// <summary>
    /// A missing live parent throws InvalidOperationException after the container set is logged.
    /// This applies to a non-deleted folder, or to any folder when a full backup is forced. The
    /// whole conversion then fails instead of skipping that one folder.
    /// </summary>
    private Dictionary<string, (FolderAdditionalData folder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> change)> ConvertToOffice365ChangeDictionary(
        ICloudTask task,
        IEnumerable<FolderChangeAdditionalData> folders,
        ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
    {
        // Null when no stored container is named Deleted Items, compared case-insensitively
        // through ToLower. If more than one matches, a live one is preferred.
        var deletedItemFolderId = targetContainers.Values.OrderBy(t => t.Deleted).FirstOrDefault(t => t.Name.ToLower() == "deleted items")?.ExternalSourceId;

        // The lambda runs once per change as ToDictionary enumerates. The forced-full branch
        // returns early; every other branch sets result and falls through to the shared return at
        // the end.
        return folders.Select(
                mailFolderChange =>
                {
                    Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> result;
                    // A forced full backup plans every folder as a fresh Add under its parent. The
                    // IsDeleted flag, the Deleted Items check and any stored copy of the folder
                    // are not consulted on this path.
                    if (task.Options.ForceFullBackup)
                    {
                        // Among live containers whose external id equals the parent's id, the one
                        // with the latest LastVersion.CreationDate wins, so duplicate parent
                        // records resolve to the newest.
                        var parent = targetContainers.Values.OrderByDescending(o => o.LastVersion.CreationDate).FirstOrDefault(c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                        if (parent is null)
                        {
                            Logger.Error("Containers: {@Containers}\nFolder: {@Folder}", targetContainers, mailFolderChange);
                            throw new InvalidOperationException(
                                $"Can't find parent with Id: '{mailFolderChange.ParentFolderId}' for folder with Id: '{mailFolderChange.Id}'");
                        }

                        // The Item holds only empty strings because an added folder has no stored
                        // record yet; the parent container is what the Add relies on.
                        return (new FolderAdditionalData
                               {
                                   Id = mailFolderChange.Id,
                                   ParentFolderId = mailFolderChange.ParentFolderId,
                                   DisplayName = mailFolderChange.DisplayName,
                                   AdditionalData = mailFolderChange.AdditionalData,
                               },
                               new()
                               {
                                   ChangeType = Office365ChangeType.Add,
                                   Container = parent,
                                   Item = new()
                                          {
                                              ParentGuid = string.Empty,
                                              Name = string.Empty,
                                              Guid = string.Empty,
                                              ExternalSourceId = string.Empty,
                                              LastVersion = new ProtectedObjectVersionDetails { Guid = string.Empty },
                                          },
                               });
                    }

                    // A folder whose parent is the Deleted Items folder is handled as a deletion
                    // even though its change is not flagged deleted.
                    bool isRecoverableChanges = false;

                    // When no Deleted Items container was found, only IsDeleted can lead into the
                    // deletion branch.
                    if (deletedItemFolderId is not null)
                    {
                        isRecoverableChanges = mailFolderChange.ParentFolderId == deletedItemFolderId;
                    }

                    // These are the stored records sharing this folder's external id. The list may
                    // hold several, both live and deleted, and the non-delete path below appends
                    // name matches to it.
                    var targetFolders = targetContainers.Values.Where(c => c.ExternalSourceId == mailFolderChange.Id).ToList();
                    if (mailFolderChange.IsDeleted || isRecoverableChanges)
                    {
                        // An empty-string placeholder that stands in for the container, and for
                        // the item, wherever no real record applies.
                        var toDelete = new ProtectedObjectDetails
                                       {
                                           ExternalSourceId = string.Empty,
                                           Guid = string.Empty,
                                           Name = string.Empty,
                                           ParentGuid = string.Empty,
                                           LastVersion = new ProtectedObjectVersionDetails { Guid = string.Empty },
                                       };
                        if (targetFolders.Any())
                        {
                            var deletedTargetFolder = targetFolders.FindAll(v => v.Deleted);
                            // Every stored copy is already marked deleted, so nothing is left to
                            // remove and the change is None. For example, two records that are
                            // both Deleted give counts of 2 and 2.
                            if (targetFolders.Count == deletedTargetFolder.Count)
                            {
                                result = new()
                                         {
                                             ChangeType = Office365ChangeType.None, Container = toDelete, Item = toDelete,
                                         };
                            }
                            else
                            {
                                List<ProtectedObjectDetails> exists = targetFolders.Where(v => !v.Deleted).ToList();
                                // More than one live record carries this id. All of them go into
                                // Items so each one is removed, while Item stays the placeholder.
                                if (exists.Count > 1)
                                {
                                    Logger.WarningWithSource(
                                        "Found duplicate entry for object with ExternalSourceId: {id}",
                                        nameof(ExchangeMailboxBackupFeature),
                                        nameof(AddActionToMailFolder),
                                        mailFolderChange.Id);
                                    result = new()
                                             {
                                                 ChangeType = Office365ChangeType.Delete,
                                                 Container = toDelete,
                                                 Item = toDelete,
                                                 Items = exists,
                                             };
                                }
                                else
                                {
                                    // Exactly one live record is present here, because not every
                                    // match was deleted, so it becomes the Item to delete.
                                    result = new()
                                             {
                                                 ChangeType = Office365ChangeType.Delete,
                                                 Container = toDelete,
                                                 Item = exists.FirstOrDefault() ?? new()
                                                                                    {
                                                                                        ParentGuid = string.Empty,
                                                                                        Name = string.Empty,
                                                                                        Guid = string.Empty,
                                                                                        ExternalSourceId = string.Empty,
                                                                                        LastVersion = new ProtectedObjectVersionDetails { Guid = string.Empty },
                                                                                    },
                                             };
                                }
                            }
                        }
                        else
                        {
                            // A deletion for a folder that was never stored needs no action.
                            result = new()
                                     {
                                         ChangeType = Office365ChangeType.None, Container = toDelete, Item = toDelete,
                                     };
                        }
                    }
                    else
                    {
                        ProtectedObjectDetails? parent;
                        // SingleOrDefault throws when more than one live container has the
                        // parent's id. The catch logs the whole set, then falls back to the newest
                        // such container by LastVersion.CreationDate, as the forced-full path
                        // does.
                        try
                        {
                            parent = targetContainers.Values
                                                     .SingleOrDefault(c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                        }
                        catch (Exception e)
                        {
                            Logger.WarningWithSource(e,
                                                     "Can't get unique parent folder with Id: '{ContainerId}'. {FieldName}: {@Containers}",
                                                     nameof(ExchangeMailboxBackupFeature),
                                                     nameof(AddActionToMailFolder),
                                                     mailFolderChange.ParentFolderId ?? "N/A",
                                                     nameof(targetContainers),
                                                     targetContainers);
                            parent = targetContainers.Values
                                                     .OrderByDescending(o => o.LastVersion.CreationDate)
                                                     .FirstOrDefault(c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                        }

                        // Neither lookup found a live parent, so the folder cannot be placed and
                        // the conversion stops.
                        if (parent is null)
                        {
                            Logger.Error("Containers: {@Containers}\nFolder: {@Folder}", targetContainers, mailFolderChange);
                            throw new InvalidOperationException(
                                $"Can't find parent with Id: '{mailFolderChange.ParentFolderId}' for folder with Id: '{mailFolderChange.Id}'");
                        }

                        // This also gathers records with a different external id but the same name
                        // under the same parent, which lets a folder that now has a new id match
                        // its stored copy by name. For example, a stored 'Projects' with id old-1
                        // under the parent joins the list for a change 'Projects' with id new-2.
                        targetFolders.AddRange(
                            targetContainers.Values.Where(
                                c => c.ExternalSourceId != mailFolderChange.Id && c.Name == mailFolderChange.DisplayName &&
                                     c.ParentGuid == parent.Guid));
                        if (targetFolders.Any())
                        {
                            ProtectedObjectDetails? targetFolder;
                            // With one candidate, it is used whatever its state. With several that
                            // are all deleted, the first whose name and parent both match is
                            // chosen, which may find none. Otherwise the first live candidate is
                            // taken in list order, so id matches come before name matches.
                            if (targetFolders.Count == 1)
                            {
                                targetFolder = targetFolders.First();
                            }
                            else if (targetFolders.All(v => v.Deleted))
                            {
                                targetFolder = targetFolders.FirstOrDefault(v => v.ParentGuid == parent.Guid && v.Name == mailFolderChange.DisplayName);
                            }
                            else
                            {
                                targetFolder = targetFolders.FirstOrDefault(v => !v.Deleted);
                            }

                            // No usable candidate means the folder is planned as a new Add under
                            // parent.
                            if (targetFolder is null)
                            {
                                result = new()
                                         {
                                             ChangeType = Office365ChangeType.Add,
                                             Container = parent,
                                             Item = new()
                                                    {
                                                        Guid = string.Empty,
                                                        ExternalSourceId = string.Empty,
                                                        Name = string.Empty,
                                                        ParentGuid = string.Empty,
                                                        LastVersion = new ProtectedObjectVersionDetails { Guid = string.Empty },
                                                    },
                                         };
                            }
                            else if (!targetFolder.Deleted && targetFolder.Name == mailFolderChange.DisplayName &&
                                     targetFolder.ParentGuid == parent.Guid && targetFolder.ExternalSourceId == mailFolderChange.Id)
                            {
                                // A live record with the same id, name and parent already matches
                                // the mailbox, so nothing changes.
                                result = new() { ChangeType = Office365ChangeType.None, Container = parent, Item = targetFolder };
                            }
                            else if (targetFolder.ExternalSourceId == mailFolderChange.Id)
                            {
                                // The id matches but the name, parent or deleted state differs.
                                // Same name with a different parent is a Move, and a new name
                                // under the same parent is a Rename. Every other same-id case
                                // becomes Move | Rename: either both name and parent differ, or
                                // the record is deleted with name and parent unchanged.
                                if (targetFolder.Name == mailFolderChange.DisplayName && targetFolder.ParentGuid != parent.Guid)
                                {
                                    // The destination is looked up again with First, which returns
                                    // the first live match in dictionary enumeration order. When
                                    // duplicate parents exist, this may be a different record from
                                    // parent.
                                    var parentFolder = targetContainers.Values.First(
                                        c => c.ExternalSourceId == mailFolderChange.ParentFolderId && !c.Deleted);
                                    result = new()
                                             {
                                                 ChangeType = Office365ChangeType.Move, Container = parentFolder, Item = targetFolder,
                                             };
                                }
                                else if (targetFolder.Name != mailFolderChange.DisplayName && targetFolder.ParentGuid == parent.Guid)
                                {
                                    result = new()
                                             {
                                                 ChangeType = Office365ChangeType.Rename, Container = parent, Item = targetFolder,
                                             };
                                }
                                else
                                {
                                    result = new()
                                             {
                                                 ChangeType = Office365ChangeType.Move | Office365ChangeType.Rename,
                                                 Container = parent,
                                                 Item = targetFolder,
                                             };
                                }
                            }
                            else
                            {
                                // The candidate came from the name match, so its stored id differs
                                // from the change's id. It is planned as Update | Undelete under
                                // parent whether or not it is marked deleted.
                                result = new()
                                         {
                                             ChangeType = Office365ChangeType.Update | Office365ChangeType.Undelete,
                                             Container = parent,
                                             Item = targetFolder,
                                         };
                            }
                        }
                        else
                        {
                            // No stored record matches by id or by name under the parent, so the
                            // folder is planned as new.
                            result = new()
                                     {
                                         ChangeType = Office365ChangeType.Add,
                                         Container = parent,
                                         Item = new()
                                                {
                                                    Guid = string.Empty,
                                                    ExternalSourceId = string.Empty,
                                                    Name = string.Empty,
                                                    ParentGuid = string.Empty,
                                                    LastVersion = new ProtectedObjectVersionDetails { Guid = string.Empty },
                                                },
                                     };
                        }
                    }

                    // The folder fields are copied into a fresh FolderAdditionalData that travels
                    // with the change, and its Id becomes the dictionary key.
                    return (new FolderAdditionalData
                           {
                               Id = mailFolderChange.Id,
                               ParentFolderId = mailFolderChange.ParentFolderId,
                               DisplayName = mailFolderChange.DisplayName,
                               AdditionalData = mailFolderChange.AdditionalData,
                           }, result);
                })
            .ToDictionary(k => k.Item1.Id);
    }
}
