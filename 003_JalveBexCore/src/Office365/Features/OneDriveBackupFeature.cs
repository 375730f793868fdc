/*
 * Backs up a user's OneDrive files by running changed items through an Akka.NET stream built from
 * stages of the shared backup base class, then retries whatever is still pending and logs the rest
 * as failed. BackupIncrementalChangesAsync keeps only file items and passes each through counting,
 * upload, exception handling, result counting and bookkeeping stages. The bookkeeping stage moves
 * item IDs between the caller's unprotected and protected dictionaries, and those dictionaries
 * drive the retry passes and the final failure log. FilterUnprotectedItemsToBackup narrows the
 * base's pending items to one container, and the private helpers format the audit log lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using MediatR;
using Microsoft.Graph;
using Serilog;
using WellKnownDriveName = JalveBex.Core.Office365.DTO.Exchange.Enum.WellKnownDriveName;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// OneDrive flavour of the backup feature; the base constructor receives
    /// WellKnownDriveName.OneDrive as the drive name.
    /// </summary>
    public sealed class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        /// <summary>
        /// Kept for this class's own use; providerBase and selridorRestService are also forwarded
        /// to the base constructor, while driveItemProvider is not.
        /// </summary>
        private readonly IDriveItemProvider               _driveItemProvider;
        private readonly IProviderBase<DriveItem>         _providerBase;
        private readonly IPublicSelridorRestService           _selridorRestService;
        public OneDriveBackupFeature(ILogger                          logger, IDriveItemProvider driveItemProvider, IPublicSelridorRestService selridorRestService,
                                     IProviderBase<DriveItem>         providerBase,        IMediator       mediator, User sourceAccount,
                                     IStageProvider                   stageProvider, IStorageProvider storageProvider,
                                     ErrorHandler                     errorHandler,
                                     Core.DTO.Configuration           configuration,
                                     TransferTimeHandler              transferTimeHandler) : base(logger,
                                                                                                  selridorRestService,
                                                                                                  WellKnownDriveName.OneDrive,
                                                                                                  providerBase, mediator, sourceAccount, stageProvider, storageProvider,
                                                                                                  errorHandler, configuration, transferTimeHandler)
        {
            _driveItemProvider = driveItemProvider;
            _providerBase      = providerBase;
            _selridorRestService   = selridorRestService;
        }

        /// <summary>
        /// Returns a new dictionary, so callers can add and remove entries without changing
        /// UnprotectedItems itself.
        /// </summary>
        public override ConcurrentDictionary<string, DriveItem> FilterUnprotectedItemsToBackup(OfficeTaskDetails task, User sourceAccount, ProtectedObjectDetails container)
        {
            if(container == null)
                return new ConcurrentDictionary<string, DriveItem>(UnprotectedItems);

            // Keeps items with no parent ID or whose parent ID equals the container's
            // ExternalSourceId; for container "X", parents "X" and none are kept and "Y" is
            // dropped.
            return new ConcurrentDictionary<string, DriveItem>(UnprotectedItems.Where(ui => string.IsNullOrWhiteSpace(ui.Value.ParentReference?.Id) || ui.Value.ParentReference.Id == container.ExternalSourceId));
        }

        internal override async Task BackupIncrementalChangesAsync(OfficeTaskDetails task, ProtectedObjectDetails container, SynchronizationToken localToken, User sourceAccount, ConcurrentDictionary<string, DriveItem> unprotectedItems, ConcurrentDictionary<string, DriveItem> protectedItems)
        {
            // Both the actor system and the materializer are disposed when the method returns, so
            // every stream run below is waited on with GetResult before that point.
            using var system       = ActorSystem.Create("system", ActorConfiguration);
            using var materializer = system.Materializer();

            // Items without a File facet, such as folders, are dropped; each file is tagged as an
            // Update with an empty ProtectedObjectDetails and the given container.
            var source = (await GetSourceAsync(task, unprotectedItems.Values, sourceAccount.Id, container.ExternalSourceId, localToken, task.CancellationSource.Token))
                               .Where(driveItem => null != driveItem.File)
                               .Select(file => ValueTuple.Create(file, Office365ChangeType.Update, new ProtectedObjectDetails(), container));

            // Counts each item entering the first pass; the retry passes skip this stage, so a
            // retried item is not counted twice.
            var countFlow = Flow.Create<(DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>()
                                .Select(current =>
                                        {
                                            _totalItemsCount.IncrementAndGet();
                                            return current;
                                        });

            var uploadFlow    = UploadFilesToBackup(task, sourceAccount);
            var exceptionFlow = ExceptionFlow();

            // In the upload result tuple, Item3 is treated as success and Item4 as skipped; an
            // item with both set is counted as skipped and as a success.
            var backupFlow = Flow.Create<(DriveItem Item1, Office365ChangeType Item2, bool Item3, bool Item4)>()
                                         .Select(current =>
                                                 {
                                                     if(current.Item4)
                                                     {
                                                         _totalSkippedItemsCount.IncrementAndGet();
                                                     }

                                                     if(!current.Item3)
                                                         return current;

                                                     // The error stored for this item ID is cleared once
                                                     // it succeeds, so a later pass does not keep
                                                     // reporting it.
                                                     _successItemsCount.IncrementAndGet();
                                                     //remove from error store
                                                     ErrorHandler.ClearError(current.Item1.Id);
                                                     // For a removed item the two increments are undone,
                                                     // leaving the totals as before, and no diagnostic is
                                                     // published for it.
                                                     if(IsItemRemoved(current.Item1))
                                                     {
                                                         _totalItemsCount.DecrementAndGet();
                                                         _successItemsCount.DecrementAndGet();
                                                     }
                                                     else
                                                     {
                                                         // Publishes a progress update of one processed item,
                                                         // with a delta of one, while the task is RUNNING.
                                                         Mediator.Publish(new DiagnosticData(task.Guid,
                                                                                             task.FeatureId,
                                                                                             new Counter(1),
                                                                                             new DeltaCounter(1),
                                                                                             null,
                                                                                             TaskStateType.RUNNING),
                                                                          task.CancellationSource.Token);
                                                     }
                                                     return current;
                                                 });

            // Keeps the two dictionaries in step with each result: skipped or successful items
            // move from unprotected to protected, where only the key matters and the value is
            // null.
            var auditLog = Flow.Create<(DriveItem Item1, Office365ChangeType Item2, bool Item3, bool Item4)>().Select(current =>
                                                                                                                     {
                                                                                                                         if(current.Item4)
                                                                                                                         {
                                                                                                                             if(unprotectedItems.TryRemove(current.Item1.Id, out var item))
                                                                                                                                 protectedItems.TryAdd(current.Item1.Id, null);
                                                                                                                         }
                                                                                                                         else if(current.Item3)
                                                                                                                         {
                                                                                                                             if(unprotectedItems.TryRemove(current.Item1.Id, out var item))
                                                                                                                                 protectedItems.TryAdd(current.Item1.Id, null);
                                                                                                                         }
                                                                                                                         else
                                                                                                                         {
                                                                                                                             // Failed items are stamped with the time in Unix
                                                                                                                             // milliseconds and their change type, which
                                                                                                                             // AddObjectsFailedToAuditLog later reads back as
                                                                                                                             // "Action".
                                                                                                                             var item = current.Item1;
                                                                                                                             item.AdditionalData ??= new Dictionary<string, object>();

                                                                                                                             item.AdditionalData[UnprotectedAtKey] = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                                                                                                             item.AdditionalData["Action"] = current.Item2;

                                                                                                                             // On a retry pass the item is usually already
                                                                                                                             // present, so TryAdd fails and the protected
                                                                                                                             // dictionary is left alone, but the stamp above is
                                                                                                                             // still written on the item.
                                                                                                                             if(unprotectedItems.TryAdd(current.Item1.Id, current.Item1))
                                                                                                                                 protectedItems.TryRemove(current.Item1.Id, out item);
                                                                                                                         }

                                                                                                                         return (current.Item1, current.Item2, current.Item3, current.Item4);
                                                                                                                     });
            var backupSink = BackupSink(task.UserSettings.User.Email);
            // Runs the first pass to completion before retries start, since the retries read the
            // unprotected dictionary this pass fills.
            source.Via(countFlow).Via(uploadFlow).Via(exceptionFlow).Via(backupFlow).Via(auditLog).RunWith(backupSink, materializer).GetAwaiter().GetResult();
            var reBackupSink = ReBackupSink(task);
            // With Retries set to 3, retry takes the values 1, 2 and 3, giving at most three
            // passes; the loop stops early once no unprotected items are left.
            for(byte retry = 0; ++retry <= Configuration.Retries && unprotectedItems.Any();)
            {
                // Each retry re-reads the current unprotected entries and sends them through the
                // same upload, result and bookkeeping stages, skipping the File filter and the
                // count stage.
                Source.From(unprotectedItems)
                      .Select(current => (current.Value, Office365ChangeType.Update, new ProtectedObjectDetails(), container))
                      .Via(uploadFlow).Via(exceptionFlow).Via(backupFlow).Via(auditLog)
                      .RunWith(reBackupSink, materializer).GetAwaiter().GetResult();
            }

            // Whatever is still unprotected after the retries is reported as failed.
            AddObjectsFailedToAuditLog(task.CancellationSource.Token, unprotectedItems, task, task.UserSettings.User.Email);
        }

        private void AddObjectsFailedToAuditLog(CancellationToken token, ConcurrentDictionary<string, DriveItem> unprotectedItems, OfficeTaskDetails task, string userAccount)
        {
            foreach((_, DriveItem current) in unprotectedItems)
            {
                // Action is stored as a boxed Office365ChangeType, so it is unboxed directly;
                // without it the action is None, which AddToAuditLog writes as "Skipped".
                var action = current.AdditionalData.ContainsKey("Action") ? (Office365ChangeType)current.AdditionalData["Action"] : Office365ChangeType.None;
                AddToAuditLog(current, userAccount, "Failed", action);
                // Publishes one diagnostic per failed item, with 1 as the third Counter argument
                // and no delta.
                Mediator.Publish(new DiagnosticData(task.Guid, task.FeatureId, new Counter(null, null, 1), null, null, TaskStateType.RUNNING), token);
            }
        }
        private void AddToAuditLog(DriveItem current, string userAccountEmail, string status, Office365ChangeType action, bool skipped = false)
        {
            // Deletes log the stored deleted path, other items their path when it is non-empty,
            // and otherwise their ID.
            var objectAffected = current switch
                                 {
                                     { } when action == Office365ChangeType.Delete => GetDeletedObjectPath(current.AdditionalData),
                                     {} driveItem when !string.IsNullOrEmpty(driveItem.GetPath()) => current.GetPath(),
                                     _ => current.Id
                                 };
            // Delete and Rename are matched first, so they keep their own name even when skipped
            // is true; the `|` here is a plain boolean OR, so None or skipped gives "Skipped", and
            // anything else gives "Backup Failed" for status "Failed".
            var operation      = action switch
                                 {
                                     _ when action == Office365ChangeType.Delete => action.ToString(),
                                     _ when action == Office365ChangeType.Rename => action.ToString(),
                                     _ when action == Office365ChangeType.None | skipped => "Skipped",
                                     _                                            => $"Backup {status}"
                                 };
            // nameof gives the literal "OneDrive" as the type column of the tab-separated line.
            Logger.Information("\t{operation}\t{account}\t{type}\t\t'{@object}'", operation, userAccountEmail, nameof(WellKnownDriveName.OneDrive), objectAffected);
        }

        /// <summary>
        /// Returns an empty string when there is no data, no "PathObjectDeleted" entry, or an empty
        /// value.
        /// </summary>
        private string GetDeletedObjectPath(IDictionary<string, object> dictAdditionalData)
        {
            if(dictAdditionalData == null)
                return string.Empty;

            if(!dictAdditionalData.TryGetValue("PathObjectDeleted", out var objectDeleted))
                return string.Empty;

            var objectPath = @"/office365/onedrive/";
            var path       = objectDeleted.ToString();

            // Replace drops every occurrence of the prefix, so "/office365/onedrive/Docs/a.txt"
            // becomes "Docs/a.txt".
            return string.IsNullOrEmpty(path) ? string.Empty : path.Replace(objectPath, "");
        }
    }
}
