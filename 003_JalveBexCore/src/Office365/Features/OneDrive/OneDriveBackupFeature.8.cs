/*
 * StartFlow loads the stored file and folder records for the task's tenant, mailbox type and
 * credentials. It links each folder sitting directly under a Protected record to that record, then
 * runs PathSplittedGraphFlow and applies every change it returns through ChangeHandlerAction.
 * After that it runs DataFlow and FinalizeFlow. DecorateDriveFolderWithAction compares one source
 * folder with those shared records to pick a change type. PostBackupFlow is a pass-through stream
 * stage that updates progress counters and clears recorded errors for items that succeeded.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Common.BatchOperations;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Data.Repository.Interfaces;
using JalveBex.Core.Infrastructure.BatchOperations;
using JalveBex.Core.Infrastructure.Configuration;
using JalveBex.Core.Infrastructure.Data.Repository;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Extensions;
using JalveBex.Core.Office365.Common;
using JalveBex.Core.Office365.Client;
using JalveBex.Core.Office365.Common.BatchOperations;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Polly;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Configuration.Models;
using JalveBex.Core.Infrastructure.Data.Repository.Advanced;
using JalveBex.Core.Selridor.DTO.Queries.Advanced;
using JalveBex.Core.Office365.Exceptions;
using ConfigurationManager = JalveBex.Core.Infrastructure.Configuration.ConfigurationManager;

namespace JalveBex.Core.Office365.Features.OneDrive
{
    using JalveBex.Core.Office365.Features.OneDrive.Flows;
    using System.Collections.Generic;


    public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
    {

        /// <summary>
        /// The steps run in sequence: parent links are set before the graph flow reads the list,
        /// and every change handler finishes before DataFlow starts.
        /// </summary>
        public async Task StartFlow(ICloudTask task)
        {
            _featureHelper.Logger.Information("Started One Drive feature for {@Target} with force:{}", task.Target, task.Options.ForceFullBackup);

            // Tenant, mailbox type and credentials are filtered in the query, but Deleted is
            // filtered in memory after ToListAsync. Sorting by slash count puts shallower paths
            // first, so "/a" (one slash) comes before "/a/b" (two). The result is wrapped in a
            // locking list because the later flows share it.
            var workingContainers = (await _metadataRepository.Query<ProtectedObjectDetails>()
                .Where(x => (x.Type == ProtectedObjectDetailType.File || x.Type == ProtectedObjectDetailType.Folder) && x.SourceFqdn == task.Tenant.FQDN &&
                       x.MailboxType == task.Target.MailboxType && x.Credentials.UserName == task.Credentials.UserName &&
                       x.Credentials.Organization == task.Credentials.Organization).ToListAsync())
                .Where(v => !v.Deleted).OrderBy(c => c.Path.Count(ch => ch == '/')).ToImmutableList().ToLockingList();

            // Root containers are folders whose ParentId matches the ExternalSourceId of a
            // Protected record in the same list.
            ProtectedObjectDetails[] rootContainers = workingContainers.Where(c => c.Type == ProtectedObjectDetailType.Folder && c.ParentId != null && workingContainers.Any(p => p.ExternalSourceId == c.ParentId && p.Type == ProtectedObjectDetailType.Protected)).ToArray();

            foreach (var container in rootContainers)
            {
                // First cannot fail here, because each root container was selected by an Any over
                // this same condition.
                var parent = workingContainers.First(p => p.ExternalSourceId == container.ParentId &&
                                                          p.Type == ProtectedObjectDetailType.Protected);
                // The container gets its parent's Guid and is added to that parent's Children, so
                // the records form a tree below each Protected entry.
                container.ParentGuid = parent.Guid;

                parent.Children.Add(container);
            }

            var result = await PathSplittedGraphFlow(workingContainers, task);
            foreach (var re in result)
            {
                // Change handlers are awaited one at a time in result order, and their return
                // values are discarded.
                _ = await ChangeHandlerAction(re);
            }

            await DataFlow(workingContainers, task);

            await FinalizeFlow().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the folder, its change type, the matched stored record and the stored parent
        /// record; either record may be null.
        /// </summary>
        private async Task<(DriveItem, Office365ChangeType, JalveBex.Core.Selridor.DTO.ProtectedObjectDetails? Current, JalveBex.Core.Selridor.DTO.ProtectedObjectDetails? Parent)> DecorateDriveFolderWithAction(DriveItem folder, JalveBex.Core.Infrastructure.Collections.LockingList<ProtectedObjectDetails> workingContainers, ICloudTask task)
        {
            try
            {
                // NewExternalSourceId takes priority when it is set, so a record whose id has been
                // replaced still matches by its newer id.
                var parent = workingContainers.FirstOrDefault(container => (container.NewExternalSourceId ?? container.ExternalSourceId) == folder.ParentReference.Id && !container.Deleted);
                if (task.Options.ForceFullBackup)
                {
                    // A forced full backup reports every folder as Add and skips the lookup of the
                    // current record.
                    return (folder, Office365ChangeType.Add, null, parent);
                }

                // When several records share the id, the last one that is not deleted is used.
                var current = workingContainers.Where(c => (c.NewExternalSourceId ?? c.ExternalSourceId) == folder.Id).ToImmutableList().LastOrDefault(v => !v.Deleted);

                var result = Office365ChangeType.None;

                if (IsDeleted(folder))
                {
                    folder.AdditionalData ??= new Dictionary<string, object>();

                    // The old location is stored as "path/name"; when no record matches, this
                    // gives "/".
                    folder.AdditionalData["PathObjectDeleted"] = $"{current?.Path}/{current?.Name}";
                    // A deleted folder becomes Delete only when a record exists and is not already
                    // in sync; otherwise it becomes None.
                    result = IsExists(current) ? (this.IsSynchronized(folder, current, parent) ? Office365ChangeType.None : Office365ChangeType.Delete) : Office365ChangeType.None;
                }
                else if (parent == null)
                {

                    Logger.Error("Parent '{Id}' not exists for directory '{Directory}'", folder.ParentReference.Id, folder.Id);
                    // A folder that is not deleted but whose parent is unknown cannot be placed,
                    // so it is returned as Unknown.
                    return (folder, Office365ChangeType.Unknown, current, parent);
                }
                else
                {
                    if (!IsExists(current))
                    {
                        // This fallback matches on id and parent Guid. Unlike the lookup above, it
                        // does not skip deleted records.
                        current = workingContainers.FirstOrDefault(c => (c.NewExternalSourceId ?? c.ExternalSourceId) == folder.Id && c.ParentGuid == parent.Guid);
                    }

                    if (IsExists(current))
                    {
                        // The checks run in order and the first match wins. An existing record
                        // that matches none of them leaves the result as None.
                        if (this.IsSynchronized(folder, current, parent))
                        {
                            result = Office365ChangeType.None;
                        }
                        else if (IsRemoved(current))
                        {
                            result = Office365ChangeType.Undelete;
                        }
                        else if (IsMoved(folder, current, parent))
                        {
                            result = Office365ChangeType.Move;
                        }
                        else if (IsRenamed(folder, current))
                        {
                            result = Office365ChangeType.Rename;
                        }

                    }
                    else
                    {
                        result = Office365ChangeType.Add;
                    }
                }
                return (folder, result, current, parent);
            }
            catch (Exception e)
            {
                Logger.ErrorWithSource(e, "has thrown an exception");
                // The error is recorded against the folder id, and Unknown is returned so that one
                // bad folder does not fault the stream.
                ErrorHandler.SetError(folder.Id, e);

                return (folder, Office365ChangeType.Unknown, null, null);
            }
        }

        /// <summary>
        /// Every tuple leaves this stage unchanged; the stage only reports progress and clears
        /// errors.
        /// </summary>
        private Flow<(DriveItem, Office365ChangeType, bool result, bool valid), (DriveItem, Office365ChangeType, bool result, bool valid), NotUsed> PostBackupFlow(ICloudTask task)
        {
            return Flow.Create<(DriveItem, Office365ChangeType, bool result, bool valid)>()
                .Select(current =>
                {
                    try
                    {
                        if (current.valid)
                        {
                            // Items flagged valid add 1 to the third counter slot, whatever their
                            // outcome.
                            _featureHelper.SetProgress(task, null, null, null, new Counter(null, null, 1, null, null), null);
                        }

                        // When result is false, the item skips error clearing and the slot counts
                        // below.
                        if (!current.result) return current;

                        ErrorHandler.ClearError(current.Item1.Id);

                        // Unchanged folders add to the fifth slot, and folders with any other
                        // change type add to the second.
                        if (current.Item1.IsDriveFolder())
                        {
                            if (current.Item2 == Office365ChangeType.None)
                            {
                                _featureHelper.SetProgress(task, null, null, null, new Counter(null, null, null, null, 1), null);
                            }
                            else
                            {
                                _featureHelper.SetProgress(task, null, null, null, new Counter(null, 1, null, null, null), null);
                            }
                        }

                        // Unchanged files add to the third slot, and files with any other change
                        // type add to the first.
                        if (current.Item1.IsDriveFile())
                        {
                            if (current.Item2 == Office365ChangeType.None)
                            {
                                _featureHelper.SetProgress(task, null, null, null, new Counter(null, null, 1, null, null), null);
                            }
                            else
                            {
                                _featureHelper.SetProgress(task, null, null, null, new Counter(1, null, null, null, null), null);
                            }
                        }

                        return current;
                    }
                    catch (Exception e)
                    {
                        _featureHelper.Logger.ErrorWithSource(e, "Unknown state for object: {@Current}", nameof(OneDriveBackupFeature), nameof(PostBackupFlow), current);
                        // Logs the item and rethrows, so an error here fails the stream instead of
                        // being swallowed.
                        throw;
                    }
                });
        }
    }
}
