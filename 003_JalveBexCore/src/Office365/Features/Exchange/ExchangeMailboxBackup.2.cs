/*
 * Decides and reports what happens to each Exchange mail folder and message during a backup, using
 * Akka.Streams stages. Folders enter BackupMailFolderFlow, where AddActionToMailFolder compares
 * each one with the stored backup containers and picks a change: Add, Delete, Move, Rename, Update
 * with Undelete, or None. ExecuteActionOnMailFolder then receives that change, and its results run
 * into BackupMailFolderSink, which counts folders and publishes progress. Per-message results go
 * to BackupItemsSink, which logs them and writes an audit line through AddToAuditLog.
 * BackupMailFolderFlow hands the same targetContainers dictionary to both folder stages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lorsara.Text;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Exceptions;
using JalveBex.Core.Office365.Features.Exchange.Telemetry;
using JalveBex.Core.Office365.TaskDetails;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackup : BackupFeatureAkkaBase<MailFolder, Message>
    {
        /// <summary>
        /// Builds a per-element map that pairs each folder with the change to apply to the stored
        /// containers; it only reads targetContainers. Stored containers are matched to the folder
        /// first by ExternalSourceId equal to the folder Id. As a fallback they are matched by Name
        /// equal to DisplayName under the same parent Guid. A missing parent or more than one
        /// active parent throws InvalidOperationException out of the stage.
        /// </summary>
        private Flow<MailFolder, (MailFolder, Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>), NotUsed> AddActionToMailFolder(IOffice365TaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
        {
            return Flow.FromFunction((MailFolder mailFolder) =>
            {
                Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> result = null;

                // handle forced full backup - just create new folder
                if (task.Options.ForceFullBackup)
                {
                    // SingleOrDefault throws its own InvalidOperationException if two active
                    // containers share the parent id, so this path fails on duplicates as well as
                    // on a missing parent. Existing containers for the folder are ignored, so
                    // every folder gets an Add under its parent.
                    var parent = targetContainers.Values.SingleOrDefault(c => c.ExternalSourceId == mailFolder.ParentFolderId && !c.Deleted);
                    if (parent == null)
                    {
                        Logger.Error("Containers: {@containers}\nFolder: {@folder}", targetContainers, mailFolder);
                        throw new InvalidOperationException($"Can't find parent with Id: '{mailFolder.ParentFolderId}' for folder with Id: '{mailFolder.Id}'");
                    }
                    // Item is null because no stored container is reused; Container names the
                    // parent to add under.
                    return (mailFolder, new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.Add, Container = parent, Item = null});
                }

                // get all items with same ExternalSourceId
                var containers = targetContainers.Values.Where(c => c.ExternalSourceId == mailFolder.Id).ToList();

                // handle removed sourceObject - mark backup folders as deleted
                if (IsItemRemoved(mailFolder))
                {
                    // A removed folder that was never backed up needs no action.
                    if (!containers.Any())
                    {
                        result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>{ ChangeType = Office365ChangeType.None};
                    }
                    else
                    {
                        var deleted = containers.FindAll(v => v.Deleted);
                        // Example: two matches, both Deleted, gives 2 == 2, so nothing is left to
                        // delete and the change is None.
                        if (containers.Count == deleted.Count)
                        {
                            result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.None};
                        }
                        else
                        {
                            // Despite the name, this holds every still-active match; more than one
                            // means the same source folder was stored twice, and all of them are
                            // deleted together through Items.
                            var duplicates = containers.Where(v => !v.Deleted).ToList();
                            if (duplicates.Count > 1)
                            {
                                Logger.WarningWithSource("Found duplicate entry for object with ExternalSourceId: {id}", "ExchangeCalendarsBackupFeature", nameof(AddActionToMailFolder), mailFolder.Id);
                                result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.Delete, Items = duplicates};
                            }
                            else
                            {
                                // Exactly one active match remains here, so it becomes the single
                                // Item.
                                result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails> { ChangeType = Office365ChangeType.Delete, Item = duplicates.FirstOrDefault()};
                            }
                        }
                    }
                    // Returning before the parent lookup means a removed folder whose parent is
                    // gone does not throw.
                    return (mailFolder, result);
                }

                // add parent container
                var parentContainers = targetContainers.Values.Where(c => c.ExternalSourceId == mailFolder.ParentFolderId && !c.Deleted).ToList();
                var parentContainer = parentContainers.FirstOrDefault();
                // Exactly one active parent is required; with two matches the folder's place in
                // the tree is ambiguous, so the stage throws rather than choose one.
                if (parentContainers.Count > 1)
                {
                    Logger.ErrorWithSource("Found more folders ({FolderCount}) with the same id: {ParentFolderId}, Parent folder: {@ParentFolder}. Folders found: {@Parents}.",
                        nameof(ExchangeMailboxBackup), nameof(AddActionToMailFolder),
                        parentContainers.Count, mailFolder.ParentFolderId, mailFolder, parentContainers);

                    throw new InvalidOperationException($"Found more folders ({parentContainers.Count}) with parent Id: '{mailFolder.ParentFolderId}' for folder with Id: '{mailFolder.Id}'");
                }

                if (parentContainer == null)
                {
                    Logger.Error("Containers: {@containers}\nFolder: {@folder}", targetContainers, mailFolder);
                    throw new InvalidOperationException($"Can't find parent with Id: '{mailFolder.ParentFolderId}' for folder with Id: '{mailFolder.Id}'");
                }
                // Adds fallback candidates stored under another source id but with the folder's
                // name under the same parent, so a folder recreated with a new Id can map onto the
                // existing backup folder. They are appended after the id matches, so the
                // FirstOrDefault picks below prefer id matches.
                containers.AddRange(targetContainers.Values.Where(c => c.ExternalSourceId != mailFolder.Id && c.Name == mailFolder.DisplayName && c.Parent.Guid == parentContainer.Guid));

                // container is first time in backup
                if (!containers.Any())
                {
                    result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                    {
                        ChangeType = Office365ChangeType.Add,
                        Container = parentContainer,
                        Item = null
                    };
                }
                else
                {
                    ProtectedObjectDetails container;
                    // Example: an active id match plus a deleted name match selects the active id
                    // match. Three deleted candidates select the first whose parent and name equal
                    // the folder's, or null if none do.
                    if (containers.Count == 1)
                    {
                        container = containers.First();
                    }
                    else
                    {
                        // all containers are deleted - select the one with the same parent and name
                        if (containers.All(v => v.Deleted))
                        {
                            container = containers.FirstOrDefault(v => v.Parent.Guid == parentContainer.Guid && v.Name == mailFolder.DisplayName);
                        }
                        else
                        {
                            container = containers.FirstOrDefault(v => !v.Deleted);
                        }
                    }

                    // Null only when every candidate is deleted and none sits under the current
                    // parent with the current name, so a new container is added instead.
                    if (container == null)
                    {
                        result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                        {
                            ChangeType = Office365ChangeType.Add,
                            Container = parentContainer,
                            Item = null
                        };
                    }
                    // case 1: Container is active, properties weren't changed
                    else if (!container.Deleted && container.Name == mailFolder.DisplayName && container.Parent.Guid == parentContainer.Guid && container.ExternalSourceId == mailFolder.Id)
                    {
                        // None still carries the matched container as Item and the parent as
                        // Container.
                        result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                        {
                            ChangeType = Office365ChangeType.None,
                            Container = parentContainer,
                            Item = container
                        };
                    }
                    // case 2: Container is moved or renamed
                    else if (container.ExternalSourceId == mailFolder.Id && (container.Name != mailFolder.DisplayName || container.Parent.Guid != parentContainer.Guid))
                    {
                        // case 2a: Container is moved
                        if (container.Name == mailFolder.DisplayName && container.Parent.Guid != parentContainer.Guid)
                        {
                            // This repeats the parentContainer query, which already proved there
                            // is exactly one active match, so First returns that same container
                            // and cannot throw here. Container is the parent to move into.
                            var containerToRename = targetContainers.Values.First(c => c.ExternalSourceId == mailFolder.ParentFolderId && !c.Deleted);
                            result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                            {
                                ChangeType = Office365ChangeType.Move,
                                Container = containerToRename,
                                Item = container
                            };
                        }
                        // case 2b: Container was renamed
                        else if (container.Name != mailFolder.DisplayName && container.Parent.Guid == parentContainer.Guid)
                        {
                            // The parent Guid is unchanged and only the name differs, so the
                            // stored container is renamed in place.
                            result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                            {
                                ChangeType = Office365ChangeType.Rename,
                                Container = parentContainer,
                                Item = container
                            };
                        }
                        // case 2c: All properties changed
                        else
                        {
                            // Reached when both name and parent Guid differ; the flags are
                            // combined with a bitwise OR so one change carries both actions.
                            result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                            {
                                ChangeType = Office365ChangeType.Move | Office365ChangeType.Rename,
                                Container = parentContainer,
                                Item = container
                            };
                        }
                    }
                    // case 3: Container reactivated
                    else
                    {
                        // Reached when the chosen container came from the name-and-parent match
                        // (its ExternalSourceId differs) or is deleted with the same id, name and
                        // parent, so the stored copy is updated and brought back rather than
                        // duplicated.
                        result = new Office365ItemChange<ProtectedObjectDetails, ProtectedObjectDetails>
                        {
                            ChangeType = Office365ChangeType.Update | Office365ChangeType.Undelete,
                            Container = parentContainer,
                            Item = container
                        };
                    }
                }
                return (mailFolder, result);
            });
        }

        /// <summary>
        /// Logs one tab-separated audit line: the operation, the account email, the literal type
        /// name Message, then the item's date and subject joined by a tab.
        /// </summary>
        private void AddToAuditLog(Message msg, string userAccountEmail, string status, Office365ChangeType action, bool skipped = false)
        {
            // For deletes the date is the ReceiveSentDateTime entry from AdditionalData as stored
            // text, when that entry is present. Otherwise, including deletes without that entry,
            // ReceivedDateTime is used, falling back to SentDateTime, converted to local time. If
            // neither exists the result is an empty string.
            var receiveSentDateTime = action == Office365ChangeType.Delete && msg.AdditionalData != null && msg.AdditionalData.TryGetValue("ReceiveSentDateTime", out var value)
                ? value?.ToString() ?? string.Empty
                : (msg.ReceivedDateTime ?? msg.SentDateTime)?.ToLocalTime().ToString() ?? string.Empty;

            // Keeps at most the first 99 characters: a 150-character subject is cut to 99, and a
            // null subject stays null and is shown as <empty subject>.
            var subject = msg.Subject?.Substring(0, Math.Min(msg.Subject.Length, 99));
            var message = $"{receiveSentDateTime}\t{(string.IsNullOrEmpty(subject) ? "<empty subject>" : subject)}";
            // Delete always logs as Delete whatever the status. Otherwise skipped takes precedence
            // over status, and a null status with skipped false would give "Backup ".
            var operation = action == Office365ChangeType.Delete ? action.ToString() : skipped ? "Skipped" : $"Backup {status}";
                
            Logger.Information("\t{operation}\t{account}\t{type}\t{@object}", operation, userAccountEmail, nameof(Message), message);
        }

        /// <summary>
        /// Consumes per-message results as message, action, success and skipped flags. The returned
        /// Task completes when the stream finishes.
        /// </summary>
        private Sink<(Message, Office365ChangeType, bool, bool), Task> BackupItemsSink(string userAccountEmail)
        {
            return Sink.ForEach<(Message item, Office365ChangeType action, bool isSuccess, bool isSkipped)>(current =>
            {
                switch (current.action)
                {
                    case Office365ChangeType.Add:
                    case Office365ChangeType.Delete:
                        // Success is checked before skipped, so an element flagged as both counts
                        // as completed.
                        if (current.isSuccess)
                        {
                            Logger.Information("'{@it}' '{@messageId}', action '{@action}', status 'completed'",
                                ItemType.Value, current.item.Id, current.action);
                            // The conditional yields the same value as current.action here, since
                            // only Add and Delete reach this branch.
                            AddToAuditLog(current.item, userAccountEmail, "Completed", current.action == Office365ChangeType.Add ? Office365ChangeType.Add : Office365ChangeType.Delete);
                        }
                        else if(current.isSkipped) {
                            Logger.Warning("'{@it}' '{@messageId}', action '{@action}', status 'skipped'",
                                ItemType.Value, current.item.Id, current.action);
                            // The null status is never printed, because skipped is true here or
                            // the action is Delete.
                            AddToAuditLog(current.item, userAccountEmail, null, current.action, current.isSkipped);
                        }
                        else
                        {
                            // Failures are only logged; no audit line is written for them.
                            Logger.Warning("'{@it}' '{@messageId}', action '{@action}', status 'failed'", ItemType.Value, current.item.Id, current.action);
                        }

                        break;
                    default:
                        // Any action other than Add or Delete is reported as failed, whatever its
                        // success and skipped flags.
                        Logger.ErrorWithSource("'{@it}' '{@messageId}', action '{@action}', status 'failed'", "ExchangeMailboxRestoreFeature", nameof(BackupItemsSink), ItemType.Value, current.item.Id, current.action);
                        break;
                }

            });
        }

        /// <summary>
        /// Wraps the folder decision and its execution in one graph stage that takes folders in and
        /// emits folder, action and success tuples.
        /// </summary>
        private Flow<MailFolder, (MailFolder, Office365ChangeType, bool), NotUsed> BackupMailFolderFlow(IOffice365TaskDetails task, ConcurrentDictionary<string, ProtectedObjectDetails> targetContainers)
        {

            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // A Balance with a single output and a Merge with a single input just pass
                // elements through, so the graph is one linear path; the variable named broadcast
                // holds this Balance.
                var broadcast = builder.Add(new Balance<MailFolder>(1));
                var merge = builder.Add(new Merge<(MailFolder, Office365ChangeType, bool)>(1));

                var processFolderMap = AddActionToMailFolder(task, targetContainers);
                // Both stages get the same task and dictionary, so the action is executed against
                // the same containers it was chosen from.
                var executeActionFolderFlow = ExecuteActionOnMailFolder(task, targetContainers);

                // prepare partitioner
                builder.From(broadcast)
                    .Via(processFolderMap)
                    .Via(executeActionFolderFlow)
                    .To(merge);
                    
                          
                // Exposes the Balance inlet and the Merge outlet as the flow's ports.
                return new FlowShape<MailFolder, (MailFolder, Office365ChangeType, bool)>(broadcast.In, merge.Out);
            }));
        }

        /// <summary>
        /// Terminal stage for folder results; the Task it materializes completes when the folder
        /// stream ends.
        /// </summary>
        private Sink<(MailFolder, Office365ChangeType, bool), Task> BackupMailFolderSink(IOffice365TaskDetails task)
        {
            return Sink.ForEach<(MailFolder container, Office365ChangeType action, bool isSuccess)>(current =>
            {
                // NOTE: increment total number of folder count where action passed - for reporting purpose
                _totalContainersCount.Next();

                // Only successes publish progress and advance _successContainersCount. Failures
                // are only logged.
                if (current.isSuccess)
                {
                    Logger.Information("{@containerType} '{@cloudContainerId}', action '{@action}', status 'succeeded'",
                        ContainerType.Value, current.container.Id, current.action);

                    // Reports one processed folder with the RUNNING state, passing the task's
                    // cancellation token to the publish.
                    Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId, new Counter(folders: 1), null, null, TaskStateType.RUNNING), task.CancellationSource.Token);
                    _successContainersCount.IncrementAndGet();
                }
                else
                {
                    Logger.Error("{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'",
                        ContainerType.Value, current.container.Id, current.action);
                }
            });
        }
    }
}
