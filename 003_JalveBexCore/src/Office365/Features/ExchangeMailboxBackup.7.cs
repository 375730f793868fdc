/*
 * Backs up Exchange mail folders and their messages into a backup set, using Akka.NET streams and
 * Microsoft Graph. BackupContainersAsync compares the folders listed by
 * ComputeAllAvailableContainersAsync with the objects already protected, and synchronizes the
 * changed or new folders. It then pulls each folder's messages through SynchronizeMessagesAsync
 * and keeps the newest copy of each message id as the stable one. Content, metadata and
 * attachments are uploaded through the task's outputs. InitializeContainersAsync and
 * EnumerateAllAvailableContainersAsync build container records from the same folder listing, and
 * the shared OutputControl scopes each upload and is marked completed once the upload stream ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Configuration;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestProtocol;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Repository;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    internal partial class ExchangeMailboxBackup : BackupFeatureBase<MailFolder, Message>
    {
        /// <summary>
        /// Returns the changed or new folders as the first list. The second list holds the
        /// container record of the newest copy of each message id. A failure inside one message
        /// upload goes to HandleErrorAsync and does not end the method.
        /// </summary>
        public async override Task<(List<ProtectedObjectDetails> backedUp, List<ProtectedObjectDetails> failed)>
            BackupContainersAsync(string backupSetId, OfficeTaskDetails task, User sourceAccount,
                IReadOnlyCollection<ProtectedObjectDetails> protectedObjects)
        {
            // Disposed asynchronously when the method leaves, whether it completes or throws;
            // MarkAsCompleted further down is reached only on the normal path.
            await using var outputControl = new OutputControl(this.Logger);
            
            // Both sides are keyed by Guid, so a folder counts as changed or new by its container
            // Guid; only changedOrNewItems is used below.
            var containers = Utils.ComputeContainersChange(await this.ComputeAllAvailableContainersAsync(sourceAccount), 
                protectedObjects, 
                kvp => kvp.Guid, 
                kvp => kvp);

            // This one materializer from the task's actor system runs every stream in the method,
            // including the per-message attachment streams.
            var materializer = task.ActorSystem.Materializer();
            this.Logger.Debug("Synchronization of folders for backup ({backupSetId}) started", backupSetId);
            // Synchronizes up to Parallelization folders at once. If any folder fails, RecoverWith
            // replaces the rest of the stream with the provider's incremental changes for the
            // stored synchronization token. The sink discards every element, so only the side
            // effects matter and the method carries on.
            await Source.From(containers.changedOrNewItems)
                .SelectAsync(Parallelization,
                    container => this.SynchronizeContainerAsync(backupSetId, task, sourceAccount, container.item))
                .RecoverWith(ex => Source.From(this._providerBase.GetIncrementalChangesAsync(sourceAccount.Id, null, null, this._providerBase.SynchronizationToken, task.CancellationSource.Token).ToEnumerable()))
                .RunWith(Sink.Ignore<MailFolder>(), materializer);
            this.Logger.Debug("Synchronization of folders for backup ({backupSetId}) finished", backupSetId);

            // Looked up once and shared by the filter below and by RemoveDeleted; it is null when
            // the mailbox has no folder with the expected display name.
            var deletedItemsFolder = await this.GetDeletedItemsFolderAsync(sourceAccount);

            if (!this.BackupDeletedItemsFolder) 
            {  
                // Drops a changed folder only when all three hold: the deleted-items folder
                // exists, the folder's path is exactly the feature path, and its name equals that
                // folder's display name. The narrowed list is also what the method returns first.
                containers.changedOrNewItems = containers
                    .changedOrNewItems.Where(s => deletedItemsFolder == null || s.item.Path != "/" + CloudName.Value + "/" + FeatureName.Value || s.item.Name != deletedItemsFolder.DisplayName).ToList();
            }

            // Second filter, applied to the message stream. It matches on the folder segment of
            // the path or on the external id, so a deleted-items record with a deeper path is
            // still excluded.
            bool RemoveDeleted(ProtectedObjectDetails container)
            {
                if (!this.BackupDeletedItemsFolder)
                {
                    // For a path like "/Cloud/Exchange/Inbox/Sub", the split gives "", "Cloud",
                    // "Exchange", "Inbox" and "Sub"; skipping three leaves "Inbox". A null path
                    // gives null.
                    var folder = container.Path?.Split('/').Skip(3).Take(1).FirstOrDefault();
                    if (deletedItemsFolder != null && (folder == deletedItemsFolder.DisplayName || container.ExternalSourceId == deletedItemsFolder.Id)) 
                    {
                        // An excluded folder loses its stored local synchronization token; a
                        // missing token is not an error, only the log line is skipped.
                        if (this.SynchonizationTokens.TryRemove(
                            OptionalPropertiesNames.LocalSynchronizationToken + container.ExternalSourceId, out _))
                        {
                            this.Logger.Verbose(
                                "Removing synchronization token for container {externalSourceId}",
                                container
                                    .ExternalSourceId);
                        }

                        return false;
                    }
                }

                return true;
            }

            // Lists the messages of up to 64 folders at once and flattens each folder's
            // itemsToBackup, ignoring the duplicates list. Records without an ExternalSourceId are
            // dropped. A record becomes Update when its path ends with the cleanup path and Create
            // otherwise, and everything is then collected into memory.
            var changesflow = await Source
                .From(containers.changedOrNewItems)
                .Where(container => RemoveDeleted(container.item))
                .SelectAsync(64, container => this.SynchronizeMessagesAsync(backupSetId, task, sourceAccount, container.item))
                .RecoverWith(ex =>
                    {
                        // A failure in any folder listing ends this stream with an empty tail.
                        // Messages already emitted are kept, the remaining folders are skipped,
                        // and only a warning is logged.
                        this.Logger.Warning(ex.Message);
                        return Source.Empty<(List<(Message item, ProtectedObjectDetails kvp, bool containsAttachment)> itemsToBackup, List<(Message item2, ProtectedObjectDetails kvp, bool containsAttachment)> duplicates1)>();
                    }
                )
                .SelectConcat(s => s.itemsToBackup)
                .Where(s => s.kvp.ExternalSourceId != null)
                .Select(s => (s.item,
                    changeType: s.kvp.Path.EndsWith(SharepointItem.CleanupPath) ? Office365ChangeType.Update : Office365ChangeType.Create,
                    s.kvp,
                    s.containsAttachment))
                .RunWith(Sink.Seq<(Message item, Office365ChangeType changeType, ProtectedObjectDetails kvp, bool containsAttachment)>(), materializer);

            // This LINQ query is deferred and runs again each time it is enumerated. Within each
            // message id the copies are sorted newest first. The first copy gets unstable false
            // and delete true; the rest get unstable true and delete false. Example: copies
            // modified at times 3, 2 and 1 leave the time-3 copy stable and the other two
            // unstable.
            var changesflowReduced = changesflow
                .GroupBy(s => s.item.Id)
                .SelectMany(d => d.ToArray()
                    .OrderByDescending(s => s.item.LastModifiedDateTime)
                    .Select((s, i) =>
                        i == 0
                            ? (s.item, s.changeType, s.kvp, s.containsAttachment, unstable: false, delete: true)
                            : (s.item, s.changeType, s.kvp, s.containsAttachment, unstable: true, delete: false)));

            // Uploads one message record. For non-Create changes it first flags or propagates the
            // previous version; it uploads content for updates, stores metadata, then handles
            // regular and inline attachments. Every exception is routed to HandleErrorAsync, so
            // one failing message does not stop the stream.
            async Task UploadMessagesAsync((Office365ChangeType changeType, ProtectedObjectDetails kvp, Message message, bool hasAttachments, bool delete, Exception ex) container)
            {
                try
                {
                    var absolutePath = task.BackupMetadata.SourcePath.AddTrailingSlash() + container.kvp.Path;
                    // The display path is used only in log lines. For a cleanup record the
                    // absolute path already ends at the item, so the name is not appended.
                    var displayUri = container.kvp.Path == SharepointItem.CleanupPath ? absolutePath : absolutePath.AddTrailingSlash() + container.kvp.Name;
                    // Attachment presence reaches the mapping only for ServiceChange enumeration;
                    // every other enumeration type passes false.
                    var uploadMessage = MapOfficeCbsModelToCbsKrp(container.message, task, container.delete, task.EnumerationType == EnumerationType.ServiceChange ? container.hasAttachments : false, sourceAccount);

                    // The scope key joins message id and container Guid, so the same message in
                    // two containers gets separate scopes.
                    using (outputControl.LeaveOpenScope(container.message.Id + container.kvp.Guid))
                    {
                        this.Logger.Debug("Processing {changeType} change type for email found on {userName}: {displayName} (item path: {displayPath})", container.changeType, sourceAccount.UserPrincipalName, container.message.Subject, displayUri);

                        if (container.changeType != Office365ChangeType.Create)
                        {
                            this.Logger.Debug("Starting the flagging of the previous version of email found on {userName}: {displayName} (item path: {displayPath})", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);

                            // Retried up to five times, with a fixed 100 ms delay, on not-found
                            // responses before the status code is examined.
                            var statusCode = await ExecuteWithRetryForNotFoundAsync(() => task.MetadataOutput.FlagPreviousVersionOfItemAsync(sourceAccount.UserPrincipalName,
                                container.kvp.ExternalSourceId,
                                container.message.Id,
                                container.changeType),
                                initialDelay: TimeSpan.FromMilliseconds(100),
                                maximumDelay: TimeSpan.FromMilliseconds(100),
                                maxAttempts: 5);

                            // NotModified is read as the previous version missing. A service
                            // change is then created only for non-cleanup records that are either
                            // Update changes or older copies without the delete flag.
                            if (statusCode == System.Net.HttpStatusCode.NotModified)
                            {
                                this.Logger.Debug("The previous version of email found on {userName}: {displayName} (item path: {displayPath}) does not exist on the CBS.", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);

                                if (!container.kvp.Path.EndsWith(SharepointItem.CleanupPath) && (container.changeType == Office365ChangeType.Update || !container.delete))
                                {
                                    this.Logger.Debug("Creating a service change propagating the previous version of the item {userName}: {displayName} (item path: {displayPath}).", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);
                                    await task.MetadataOutput.CreateServiceChange(sourceAccount.UserPrincipalName,
                                        container.kvp.ExternalSourceId,
                                        container.message.Id,
                                        container.changeType);
                                }
                            }
                            else
                            {
                                this.Logger.Debug("The previous version of email found on {userName}: {displayName} (item path: {displayPath}) synchronized on the CBS.", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);
                            }
                        }

                        // The whole block is skipped on cancellation, or when the record carries a
                        // transient exception; the upload stream always passes a null exception.
                        if ((container.ex == null || !this.IsTransientException(container.ex)) && !task.CancellationSource.IsCancellationRequested)
                        {
                            UploadResult uploadResult = null;
                            // Content is uploaded only for Update records whose path is not the
                            // literal "<CLEANUP>"; in every other case uploadResult stays null.
                            if (container.changeType == Office365ChangeType.Update && container.kvp.Path != "<CLEANUP>")
                            {
                                // Directory-tree enumeration first clones the stored item, keyed
                                // by the container Guid; other enumeration types go straight to
                                // the upload.
                                if (task.EnumerationType == EnumerationType.DirectoryTree)
                                {
                                    this.Logger.Debug("Starting cloning update of email found on {userName}: {displayName} (item path: {displayPath})", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);

                                    await ExecuteWithRetryForNotFoundAsync(() => task.MetadataOutput.CloneForUpdate(sourceAccount.UserPrincipalName,
                                        container.kvp.ExternalSourceId,
                                        container.message.Id,
                                        container.kvp.Guid));
                                }

                                this.Logger.Debug("Starting upload of email found on {userName}: {displayName} (item path: {displayPath})", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);

                                uploadResult = await ExecuteWithRetryForNotFoundAsync(() => task.ContentOutput.UploadMessageBackupFilesAsync(uploadMessage));
                            }

                            this.Logger.Debug("Starting storing metadata for email found on {userName}: {displayName} (item path: {displayPath})", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);

                            ProtectedObjectDetails outputContainerMetadata;
                            // Update records store metadata from the upload result through
                            // ContentOutput. All other records store a property set through
                            // MetadataOutput, whose deleted flag is true when the path ends with
                            // the cleanup path.
                            if (container.changeType == Office365ChangeType.Update)
                            {
                                outputContainerMetadata = await ExecuteWithRetryForNotFoundAsync(() => task.ContentOutput.StoreItemMetadataAsync(uploadResult, container.changeType));
                            }
                            else
                            {
                                outputContainerMetadata = await ExecuteWithRetryForNotFoundAsync(() => task.MetadataOutput.StoreItemMetadataAsync(
                                    container.kvp.ExternalSourceId,
                                    GetMessageMetadata(container.message, container.kvp.Path.EndsWith(SharepointItem.CleanupPath)),
                                    container.changeType)
                                );
                            }

                            // Uploads one attachment under the message's attachment path and
                            // copies the attachment's modified and created times onto the results.
                            // It then stores the attachment metadata and records the attachment id
                            // in RelatedProtectedObjects, so later checks against that dictionary
                            // treat it as done.
                            async Task UploadAttachment(Attachment attachment)
                            {
                                var attUploadResult = await ExecuteWithRetryForNotFoundAsync(() => task.ContentOutput.UploadMessageAttachmentsBackupFilesAsync(container.message.OutputAttachmentsPath(), container.message.Id, attachment));
                                if (attUploadResult.AttachmentMetadataFileResult != null)
                                {
                                    attUploadResult.AttachmentMetadataFileResult.ContentModifiedDate = attachment.LastModifiedDateTime;
                                    attUploadResult.AttachmentMetadataFileResult.ContentCreationDate = attachment.CreatedDateTime;
                                }
                                attUploadResult.FileResult.ContentModifiedDate = attachment.LastModifiedDateTime;
                                await ExecuteWithRetryForNotFoundAsync(() => task.MetadataOutput.StoreItemMetadataAsync(attUploadResult));
                                outputContainerMetadata.RelatedProtectedObjects.TryAdd(attachment.Id, new ProtectedObjectDetails());
                            }

                            // With attachments enabled and present, Create records only delete
                            // attachment changes, while other change types upload their file
                            // attachments. Without them, the attachment changes are deleted.
                            if (opts.IncludeAttachments && container.hasAttachments == true)
                            {
                                switch(container.changeType)
                                {
                                    case Office365ChangeType.Create:
                                        await ExecuteWithRetryForNotFoundAsync(() => task.MetadataOutput.DeleteAttachmentsOffice365Change(sourceAccount.UserPrincipalName, container.kvp.ExternalSourceId, container.kvp.Guid));
                                        break;
                                    default:
                                        // Only FileAttachment instances not yet in
                                        // RelatedProtectedObjects pass; other Attachment subtypes
                                        // are filtered out. SelectAsync with parallelism 1 uploads
                                        // them one at a time.
                                        await Source
                                            .From(container.message.Attachments)
                                            .Where(attachment =>
                                                attachment is FileAttachment &&
                                                !outputContainerMetadata.RelatedProtectedObjects.ContainsKey(
                                                    attachment.Id))
                                            .SelectAsync(1, async attachment =>
                                            {
                                                await UploadAttachment(attachment);
                                                return attachment;
                                            })
                                            .RunWith(Sink.Ignore<Attachment>(), materializer);
                                        break;
                                }
                            }
                            else
                            {
                                this.Logger.Debug("Deleting attachments for email found on {userName}: {displayName} (item path: {displayPath})", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);
                                await ExecuteWithRetryForNotFoundAsync(() => task.MetadataOutput.DeleteAttachmentsOffice365Change(sourceAccount.UserPrincipalName, container.kvp.ExternalSourceId, container.kvp.Guid));
                            }

                            this.Logger.Debug("Starting upload of inline attachments for email found on {userName}: {displayName} (item path: {displayPath})", sourceAccount.UserPrincipalName, container.message.Subject, displayUri);
                            // Inline attachments are uploaded from the mapped message for every
                            // record that reaches this block, whatever the attachment options.
                            await ExecuteWithRetryForNotFoundAsync(() => task.ContentOutput.UploadInlineAttachment(uploadMessage));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error text identifies the message by the container's external id and the
                    // message id.
                    await this.HandleErrorAsync(task, $"Error during the backup of message {container.kvp.ExternalSourceId}-{container.message.Id}", ex);
                }
            }

            // Final stream. Unstable copies are fetched again with MessageChangeSelectOptions,
            // retrying not-found at most twice, five minutes apart, while stable copies are used
            // as listed. Attachment presence prefers the message's own HasAttachments and falls
            // back to the flag found during listing. Up to Parallelization records then upload at
            // once.
            await Source
                .From(changesflowReduced)
                .SelectAsync(Parallelization, async m => (m.item, m.changeType, m.kvp, m.containsAttachment, m.delete,
                    message: m.unstable == true 
                        ? await this.ExecuteWithRetryForNotFoundAsync(() => task.SourceServices.GetContainerItemAsync(sourceAccount, m.item, MessageChangeSelectOptions), initialDelay: TimeSpan.FromMinutes(5), maximumDelay: TimeSpan.FromMinutes(5), maxAttempts: 2) 
                        : m.item))
                .WithLogging(Logger, this.FeatureName + " service change enumeration.")
                .Select(m => (m.changeType, m.kvp, m.message, hasAttachments: m.message.HasAttachments ?? m.containsAttachment, m.delete, ex: default(Exception)))
                .WithLogging(Logger, this.FeatureName + " ordered pipeline on specific file.")
                .SelectAsync(Parallelization, async container =>
                {
                    await UploadMessagesAsync(container);
                    return container.message;
                })
                .WithLogging(Logger, this.FeatureName + " parallel pipeline for all files content.")
                .RunWith(Sink.Ignore<Message>(), materializer);

            // Reached only after the upload stream has finished, and before the OutputControl is
            // disposed.
            outputControl.MarkAsCompleted();

            // Re-runs the deferred grouping and keeps the container record of each message id's
            // newest copy; grouping again by id does not change which elements are kept.
            return (containers.changedOrNewItems.Select(s => s.item).ToList(), changesflowReduced.GroupBy(s => s.item.Id).SelectMany(s => s).Where(s => s.unstable == false).Select(s => s.kvp).ToList());
        }

        /// <summary>
        /// Graph filter on the exact display name; returns null when no folder matches, and the
        /// first one when several do.
        /// </summary>
        public async override Task<MailFolder> GetDeletedItemsFolderAsync(User user) =>
            (await this.RetriableOperation(user.Id, sourceAccount => sourceAccount.MailFolders.Request().Filter("displayName eq 'Recoverable Items Deletions'").GetAsync())).FirstOrDefault();

        public override FeatureDescription FeatureName { get; } = new FeatureDescription("Exchange");

        public override async IAsyncEnumerable<ProtectedObjectDetails> InitializeContainersAsync(OfficeTaskDetails task, User sourceAccount)
        {
            // Creates three levels: the feature root under the cloud path, an account container
            // named after the user's display name under it, then one child per mail folder. Each
            // child's Parent is set to the account container's Guid. Every call draws its id from
            // GetNextProtectedObjectId.
            var root = (await task.ContentOutput.InitializeContainersAsync(task.BackupMetadata.GetNextProtectedObjectId, new ProtectedObjectDetails
            {
                Path = "/" + CloudName.Value + "/",
                Name = FeatureName.Value,
                ExternalSourceId = ExternalSourceId.Of(FeatureName.Value, sourceAccount.Id)
            })).First();
            // Single throws unless exactly one container comes back, whereas the root takes only
            // the first.
            var container = (await task.ContentOutput.InitializeContainersAsync(task.BackupMetadata.GetNextProtectedObjectId, new ProtectedObjectDetails
            {
                Path = root.Path + root.Name + "/",
                Name = sourceAccount.DisplayName,
                ExternalSourceId = ExternalSourceId.Of(CloudName.Value, root.ExternalSourceId, user: sourceAccount.Id, feature: FeatureName.Value)
            })).Single();

            var childContainers = await ComputeAllAvailableContainersAsync(sourceAccount);
            // Child containers are created and yielded one by one, so a consumer that stops early
            // leaves the rest uncreated.
            foreach (var childContainer in childContainers) 
            {
                var modifiedChildContainer = new ProtectedObjectDetails
                {
                    Path = container.Path.AddTrailingSlash() + container.Name, 
                    Name = childContainer.DisplayName,
                    ExternalSourceId = ExternalSourceId.Of(CloudName.Value, root.ExternalSourceId, user: sourceAccount.Id, feature: FeatureName.Value, groupId: childContainer.Id),
                    Parent = Guid.Parse(container.Guid)
                };
                this.Logger.Debug("Initializing backup for folder {folderName} (path: {folderPath}) on account {sourceAccount}.", modifiedChildContainer.Name, modifiedChildContainer.Path, sourceAccount.UserPrincipalName);
                yield return (await task.ContentOutput.InitializeContainersAsync(task.BackupMetadata.GetNextProtectedObjectId, modifiedChildContainer)).Single();
            }
        }

        /// <summary>
        /// Walks the folder tree depth first through every page of each level, adding a folder
        /// before its children, then appends the configured well-known folders. The resulting list
        /// is not deduplicated.
        /// </summary>
        public override async Task<IReadOnlyCollection<MailFolder>> ComputeAllAvailableContainersAsync(User sourceAccount)
        {
            var exportableMailFolders = new List<MailFolder>();
            // Recursive helper: adds the folder, then visits each child and that child's whole
            // subtree before requesting the next page of children.
            async Task GetChildFolders(MailFolder folder)
            {
                exportableMailFolders.Add(folder);
                var childFolders = await this.RetriableOperation(sourceAccount.Id, client => client.MailFolders[folder.Id].ChildFolders.Request().GetAsync());

                while (childFolders != null && childFolders.Count > 0)
                {
                    foreach (var childFolder in childFolders)
                    {
                        await GetChildFolders(childFolder);
                    }

                    var nextPageRequest = childFolders.NextPageRequest;
                    childFolders = nextPageRequest == null
                        ? null
                        : await this.RetriableOperation(sourceAccount.Id, client => nextPageRequest.GetAsync());
                }
            }

            // Top-level folders are paged the same way, and each one becomes a root of the
            // recursive walk.
            var defaultMailFolders = await this.RetriableOperation(sourceAccount.Id, sourceAccountGraph => sourceAccountGraph.MailFolders.Request().GetAsync());
            while (defaultMailFolders != null && defaultMailFolders.Count > 0)
            {
                foreach (var folder in defaultMailFolders)
                {
                    await GetChildFolders(folder);
                }

                var nextFoldersPageRequest = defaultMailFolders.NextPageRequest;
                defaultMailFolders = nextFoldersPageRequest == null
                    ? null
                    : await this.RetriableOperation(sourceAccount.Id, client => nextFoldersPageRequest.GetAsync());
            }

            // Well-known names that are also listed in WellKnownMailSearchFolders are set aside;
            // only the remaining ones are fetched below.
            var wellKnownMailSearchFolders = new List<WellKnownFolder>();
            var wellKnownMailFolders = new List<WellKnownFolder>();
            foreach (var wkFolder in opts.WellKnownMailFolders)
            {
                if (opts.WellKnownMailSearchFolders.Contains(wkFolder))
                {
                    wellKnownMailSearchFolders.Add(wkFolder);
                }
                else
                {
                    wellKnownMailFolders.Add(wkFolder);
                }
            }

            foreach (var wkFolder in wellKnownMailFolders)
            {
                try
                {
                    var getFolderTask = await this.RetriableOperation(sourceAccount.Id, client => client.MailFolders[wkFolder].Request().GetAsync());
                    exportableMailFolders.Add(getFolderTask);
                }
                catch(Exception ex)
                {
                    // A BadRequest for the recoverable-items root is logged and skipped. Any other
                    // failure, for any folder, is rethrown and ends the listing.
                    if (wkFolder == WellKnownFolder.RecoverableItemsRoot && ex is ServiceException se && se.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        this.Logger.Debug(ex, "Root recoverable items folder not found, skipping for mailfolders");
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return exportableMailFolders;
        }

        /// <summary>
        /// Emits one record per listed folder, with the folder id as ExternalSourceId and size
        /// zero; every record shares the path built from the account's root drive item.
        /// </summary>
        public override async IAsyncEnumerable<ProtectedObjectDetails> EnumerateAllAvailableContainersAsync(OfficeTaskDetails task, User sourceAccount)
        {
            var childContainers = await ComputeAllAvailableContainersAsync(sourceAccount);

            var root = await task.SourceServices.GetRootDriveItemAsync(sourceAccount);
            foreach (var childContainer in childContainers) 
            {
                var pod = new ProtectedObjectDetails
                {
                    Path = root.Item.CreatePath(),
                    Name = childContainer.DisplayName,
                    ExternalSourceId = childContainer.Id,
                    Size = 0
                };
                yield return pod;
            }
        }

        /// <summary>
        /// Lists a folder's messages with a Graph delta query and returns the selected ones, each
        /// paired with a record for the folder and an attachment flag. The second list is always
        /// empty. Known Graph errors give two empty lists; other errors go to HandleErrorAsync
        /// first.
        /// </summary>
        internal async Task<(List<(Message item, ProtectedObjectDetails kvp, bool containsAttachment)> itemsToBackup, List<(Message item2, ProtectedObjectDetails kvp, bool containsAttachment)> duplicates1)> SynchronizeMessagesAsync(string backupSetId, OfficeTaskDetails task, User sourceAccount, MailFolder mailFolder)
        {
            // The path has no trailing slash and holds only the folder's own display name, so
            // nested folders do not include their parents.
            var path = $"/{CloudName}/{this.FeatureName}/{mailFolder.DisplayName}";
            var pod = new ProtectedObjectDetails
            {
                Path = path,
                Name = mailFolder.DisplayName,
                ExternalSourceId = mailFolder.Id,
                IsFolder = true
            };

            // A folder already exported by this instance is logged but still processed.
            if (!this.ExportedContainerIds.TryAdd(mailFolder.Id, true))
            {
                this.Logger.Warning("Item was already exported: '{externalSourceId}'", mailFolder.Id);
            }

            // Folders rejected by GetValidMimeKitLiteMailFolder are skipped and yield two empty
            // lists.
            if (GetValidMimeKitLiteMailFolder(mailFolder))
            {
                try
                {
                    var changedItems = new List<Message>();
                    // Follows NextPageRequest until none is left, collecting every page into
                    // memory before any filtering.
                    var deltaPage = await this.RetriableOperation(sourceAccount.Id, client => client.MailFolders[mailFolder.Id].Messages.Delta().Request().GetAsync());
                    while (deltaPage != null)
                    {
                        changedItems.AddRange(deltaPage);
                        var nextDeltaPageRequest = deltaPage.NextPageRequest;
                        deltaPage = nextDeltaPageRequest == null
                            ? null
                            : await this.RetriableOperation(sourceAccount.Id, client => nextDeltaPageRequest.GetAsync());
                    }
                    {
                        // Deferred query: HasAnyAttachmentAsync is invoked as each selected
                        // message is enumerated, not when the query is built.
                        var emailsToBackupTasks = from t in changedItems
                                                  where this.IsItemSelectedForBackup(t, opts.WhitelistFilters, opts.BlacklistFilters)
                                                  select (t, HasAnyAttachmentAsync(t, task, sourceAccount));

                        // Without a ServiceChangeItemId, the attachment tasks are awaited in
                        // order. Otherwise only the single item fetched through
                        // GetViaServiceChange is returned, with its attachment flag fixed to
                        // false. Every result shares the same folder record.
                        var itemsToBackup = (string.IsNullOrWhiteSpace(opts.ServiceChangeItemId)
                                ? emailsToBackupTasks
                                    .ToAsyncEnumerable()
                                    .SelectAwait(async t => (t.t, await t.Item2))
                                : new[] { opts.ServiceChangeItemId }
                                    .ToAsyncEnumerable()
                                    .SelectAwait(async s => (await task.SourceServices.GetViaServiceChange(sourceAccount.Id, null, s), false)))
                            .Select(m => (m.Item1, pod, containsAttachment: m.Item2))
                            .ToListAsync();
                        return (await itemsToBackup, new List<(Message, ProtectedObjectDetails, bool)>());
                    }
                }
                catch (Exception me) when (me.InnerException == null && me.Message.Contains("Invalid mail folder ID"))
                {
                    // Reached for an exception without an inner exception whose message mentions
                    // an invalid mail folder ID; the folder is treated as empty.
                    this.Logger.Warning(me, "Message does not contain a valid mail folder id");
                    return (new List<(Message, ProtectedObjectDetails, bool)>(), new List<(Message, ProtectedObjectDetails, bool)>());
                }
                catch (Exception e) when (e.Message == "Type v3.Message is not a collection and cannot be used with collection pages or collection requests.")
                { 
                    // Reached only for that exact message text; the folder is again treated as
                    // empty.
                    this.Logger.Warning(e, "Type is not a collection");
                    return (new List<(Message, ProtectedObjectDetails, bool)>(), new List<(Message, ProtectedObjectDetails, bool)>());
                }
                catch(Exception e) 
                {
                    // Any other failure is reported through HandleErrorAsync, and the folder
                    // yields no messages.
                    await this.HandleErrorAsync(task, $"Error during the listing of messages in mail folder {mailFolder.Id}", e);
                    return (new List<(Message, ProtectedObjectDetails, bool)>(), new List<(Message, ProtectedObjectDetails, bool)>());
                }
            }
            
            return (new List<(Message, ProtectedObjectDetails, bool)>(), new List<(Message, ProtectedObjectDetails, bool)>());
        }

        /// <summary>
        /// A message is selected when the whitelist is empty or any whitelist entry matches, and no
        /// blacklist entry matches. Example: with an empty whitelist and blacklist ["Spam"], a
        /// subject "Spam/x" is rejected and a subject "Hello" is kept.
        /// </summary>
        private bool IsItemSelectedForBackup(Message email, List<string> containerWhitelist, List<string> containerBlacklist)
        {
            var whiteListContained = containerWhitelist.Any(t => IsListedInFilter(email, t));
            var blackListContained = containerBlacklist.Any(t => IsListedInFilter(email, t));
            return (whiteListContained || containerWhitelist.Count == 0) && !blackListContained;
        }

        /// <summary>
        /// Subject and body preview are compared by the text before their first slash, so subject
        /// "Reports/Q1" matches filter "Reports". A category matches only when the category plus a
        /// slash equals the filter, so category "Red" matches "Red/".
        /// </summary>
        private bool IsListedInFilter(Message container, string filter)
            => (container.Subject + "/").Split('/')[0] == filter || (container.BodyPreview + "/").Split('/')[0] == filter || container.Categories.Any(c => c + "/" == filter);

        /// <summary>
        /// Returns true without a request when the listed message already reports attachments; a
        /// false or null flag triggers a Graph request.
        /// </summary>
        private Task<bool> HasAnyAttachmentAsync(Message container, OfficeTaskDetails task, User sourceAccount)
            => container.HasAttachments == true ? Task.FromResult(true) : HasAnyAttachmentInternalAsync(container, task, sourceAccount);

        private async Task<bool> HasAnyAttachmentInternalAsync(Message container, OfficeTaskDetails task, User sourceAccount)
        {
            // Requests only the hasAttachments field of the message; a null value there counts as
            // false.
            var messageWithAttachments = await RetriableOperation(sourceAccount.Id, sourceAccountGraph => sourceAccountGraph.Messages[container.Id].Request().Select("hasAttachments").GetAsync());
            return messageWithAttachments.HasAttachments == true;
        }

        /// <summary>
        /// The returned record carries only the deleted flag, as "True" or "False", under property
        /// 1001.
        /// </summary>
        private static ProtectedObjectDetails GetMessageMetadata(Message message, bool isDeleted)
        {
            return new ProtectedObjectDetails {
                Properties = {
                    {
                        1001,
                        isDeleted.ToString()
                    }
                }
            };
        }

        internal static bool GetValidMimeKitLiteMailFolder(MailFolder exportableMailFolder)
        {
            var computedDisplayName = exportableMailFolder.DisplayName.ToCharArray();

            var deletedWordIndicator = DeleteWordIndicator(computedDisplayName);
            var validMimeKitFolder = !exportableMailFolder.DisplayName.StartsWith(deletedWordIndicator);

            return validMimeKitFolder;
        }

        private static string DeleteWordIndicator(char[] computedName) => computedName[0].ToString();
    }
}
