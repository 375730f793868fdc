/*
 * Backs up an Exchange archive mailbox incrementally: archive folders become server containers and
 * messages become .eml files with metadata. ExecuteTaskAsync first mirrors the folder tree. For
 * each folder change it picks an action and then creates, moves, renames, revives or removes
 * containers. It then syncs each live container's messages in chunks of 25, running them through
 * lookup, deletion, metadata registration, parallel staging and server confirmation.
 * Synchronization tokens are loaded from the task's optional properties, read from the EWS
 * provider after each sync call, and written back in a finally block. Messages that still fail
 * after the retries are stored on the server as unprotected objects and fed into the next run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;

using Microsoft.Exchange.WebServices.Data;

using Newtonsoft.Json;

using Serilog;

using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;
using EmailMetadata = JalveBex.Core.Office365.DTO.SelridorRest.EmailMetadata;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using Folder = Microsoft.Exchange.WebServices.Data.Folder;
using Task = System.Threading.Tasks.Task;
using UnprotectedObject = JalveBex.Core.Office365.DTO.EWS.UnprotectedObject;

namespace JalveBex.Core.Office365.Features
{
    using JalveBex.Core.Infrastructure.Extensions;

    /// <summary>
    /// Its fields are the injected collaborators plus one parallel runner it creates itself.
    /// Instances must be disposed so that runner is released. All per-run data lives in locals of
    /// ExecuteTaskAsync and is passed down to the helpers.
    /// </summary>
    public class ArchiveMailboxBackup : IDisposable
    {
        /// <summary>
        /// Only its Retries value is read here. It bounds how many extra passes the message loop
        /// makes for items that failed in the previous pass.
        /// </summary>
        private readonly Configuration _configuration;

        /// <summary>
        /// Stateful: after each folder or message sync call, its SynchronizationToken holds the
        /// token that call produced. Callers must read it right after the call that set it and
        /// before the next sync call overwrites it.
        /// </summary>
        private readonly IEWSProviderLegacy _ewsProvider;

        /// <summary>
        /// Server API used for protected-object lookups, container and object deletion, metadata
        /// registration, save confirmation, unprotected-object bookkeeping and storing
        /// synchronization tokens on the task.
        /// </summary>
        private readonly IPublicCloudRestService _selridorRestService;

        /// <summary>
        /// Writes each message's bytes to the staging area under the guids issued by the metadata
        /// call, and maps those guids to the staged file name.
        /// </summary>
        private readonly IStageProvider _stageProvider;

        /// <summary>
        /// Supplies the logger, the progress counters, the per-item error registry and the
        /// container create, update and listing helpers used throughout the class.
        /// </summary>
        private readonly FeatureHelper _featureHelper;

        /// <summary>
        /// Created once per instance and shared by every container and chunk of a run. Its
        /// OnThrottling callback is handed to each provider call so the provider can report
        /// throttling delays to the runner.
        /// </summary>
        private readonly ParallelRunner<DetailsBackupMessage, StageBackupMessage>
            _savefilesToFilesystemParallelRunner;

        public ArchiveMailboxBackup(
            Configuration configuration,
            IEWSProviderLegacy ewsProvider,
            IPublicCloudRestService selridorRestService,
            IStageProvider stageProvider,
            FeatureHelper featureHelper)
        {
            _configuration = configuration;
            _ewsProvider = ewsProvider;
            _selridorRestService = selridorRestService;
            _stageProvider = stageProvider;
            _featureHelper = featureHelper;
            // The runner logs through the feature helper's logger, so its messages land in the
            // same log as the rest of the feature.
            _savefilesToFilesystemParallelRunner =
                new ParallelRunner<DetailsBackupMessage, StageBackupMessage>(
                    featureHelper.Logger,
                    25);
        }

        public void Dispose()
        {
            // Only the runner created in the constructor is disposed; the injected collaborators
            // are not disposed here.
            _savefilesToFilesystemParallelRunner.Dispose();
        }

        /// <summary>
        /// Runs one archive backup in a fixed order: load leftover unprotected messages, ensure the
        /// archive root container, list its live containers, load tokens, sync folders, then sync
        /// messages per container. The forceFullBackup parameter only decides whether stored tokens
        /// are ignored; the folder pass reads taskDetails.Options.ForceFullBackup on its own.
        /// Tokens gathered in processedSynchronizationStates are sent in the finally block even
        /// when a step throws, so a partial run still stores the tokens of folders it finished.
        /// </summary>
        public async Task ExecuteTaskAsync(IUserCloudTask taskDetails, bool forceFullBackup)
        {
            // Holds only tokens the provider actually set during this run, keyed by the same
            // prefixed names used in the task's optional properties. This map is what gets
            // persisted at the end.
            Dictionary<string, SynchronizationToken> processedSynchronizationStates
                = new Dictionary<string, SynchronizationToken>();
            try
            {
                // Messages that failed in earlier runs, keyed by message id. They are counted into
                // progress and given to the message sync of each container.
                var serverUnprotectedObjects = await LoadUnprotectedObjectsAsync();
                _featureHelper.SetProgress(
                    taskDetails,
                    null,
                    serverUnprotectedObjects.Count);

                // We should check preconditions
                var restoreContainer = await RestoreContainerAsync(taskDetails, "archive");

                // The root archive container may exist on the server but carry the deleted flag.
                // It is patched back to live with its existing external id before child work.
                // Otherwise the !Deleted filter below would drop it, and top-level folders would
                // find no live parent.
                if (restoreContainer.Deleted)
                {
                    ProtectedObjectsPatchRequest pR = new ProtectedObjectsPatchRequest
                    {
                        Deleted = false,
                        ExternalSourceId =
                        restoreContainer.ExternalSourceId
                    };
                    // The patch response replaces the local object, so later code sees the cleared
                    // flag and the path passed along.
                    restoreContainer =
                        await _featureHelper
                            .UpdateContainerAsync(
                                taskDetails,
                                restoreContainer.Guid,
                                pR,
                                restoreContainer.Path);
                }

                // Need to ensure we don't have remained containers marked as deleted
                var containers = await GetSynchronizedContainersAsync(
                                    taskDetails,
                                    restoreContainer,
                                    ProtectedObjectType.Archive)
                                .Where(c => !c.Deleted)
                                .ToListAsync();

                // With forceFullBackup, an empty map makes every lookup in GetSynchronizationState
                // fall back to a new token, so folders and messages are read from the start.
                // Otherwise only tokens whose container external id matches one of the live
                // containers are loaded.
                IReadOnlyDictionary<string, SynchronizationToken> sourceSynchronizationStates =
                                                forceFullBackup
                                                    ? new Dictionary<string, SynchronizationToken>()
                                                    : LoadSynchronizationStates(taskDetails, containers);

                // The folder-tree token is stored per archive root under the global prefix. For
                // example, a root with external id R is looked up under GlobalSynchronizationToken
                // + R.
                var containerSynchronizationState =
                    GetSynchronizationState(
                        sourceSynchronizationStates,
                        GlobalSynchronizationStateKey(restoreContainer.ExternalSourceId));

                // Must run before any message sync. It sets the provider's token, which is read
                // just below, and it returns the container set the message loop uses, already
                // reflecting this run's creations, moves and deletions.
                var synchronizedMailContainers = await
                            SynchronizeMailFoldersStructureAsync(
                                containers,
                                taskDetails,
                                containerSynchronizationState);

                // The provider's SynchronizationToken is read right after the folder sync, before
                // the message sync overwrites it.
                if (_ewsProvider.SynchronizationToken != null &&
                     _ewsProvider.SynchronizationToken.IsSet)
                {
                    // Stored under the same key GlobalSynchronizationStateKey builds, so the next
                    // run's LoadSynchronizationStates finds it. Nothing is stored when the
                    // provider left the token unset.
                    processedSynchronizationStates[OptionalPropertiesNames.GlobalSynchronizationToken +
                                                   restoreContainer.ExternalSourceId] =
                                                        _ewsProvider.SynchronizationToken;
                }

                // Iterates the non-deleted containers returned by the folder pass, the archive
                // root among them. Each container gets its own token, retry loop and
                // unprotected-item bookkeeping.
                foreach (var container in synchronizedMailContainers.Containers)
                {
                    // The predicate matches a container with this external id produced by a folder
                    // result that was backed up this run through a move, a rename or both. Those
                    // containers were recreated under new guids, and a non-null lastVersion makes
                    // GetSynchronizationState ignore the stored message token.
                    var lastVersion = synchronizedMailContainers.MailFolders
                                                                .Select(result => result.ProtectedObjects
                                                                .FirstOrDefault(protectedObject =>
                                                                              protectedObject.ExternalSourceId ==
                                                                               container.ExternalSourceId &&
                                                                               result.BackedUp &&
                                                                              (result.Action == Office365ChangeType.Move ||
                                                                              result.Action == Office365ChangeType.Rename ||
                                                                              result.Action == (Office365ChangeType.Move |
                                                                                                Office365ChangeType.Rename))))
                                                                              .FirstOrDefault();

                    // Key is LocalSynchronizationToken plus the container's external id. With
                    // lastVersion set, a new token is returned, so a moved or renamed folder has
                    // its messages synced into its new container from the start.
                    SynchronizationToken localSynchronizationState =
                                            GetSynchronizationState(sourceSynchronizationStates,
                                                                    LocalSynchronizationStateKey(
                                                                        container.ExternalSourceId),
                                                                        lastVersion);

                    // Create a container to save items synchronized
                    var localProtectedItems = new Dictionary<string, EmailMessage>();
                    // Each container starts from its own copy of the leftover unprotected
                    // messages, because the retry loop below replaces this dictionary with that
                    // container's failures.
                    var localUnprotectedItems = serverUnprotectedObjects.ToDictionary(
                                                    unprotectedItem => unprotectedItem.Key,
                                                    unprotectedItem => unprotectedItem.Value);

                    // Retry only operations that failed
                    int retryNr = 0;
                    // One pass always runs; further passes run while failures remain and retryNr
                    // stays within Retries. Example: Retries = 2 gives passes with retryNr 0, 1
                    // and 2. Then ++retryNr makes 3 and the loop ends even if items still fail.
                    do
                    {
                        // Each pass streams the folder's changes since localSynchronizationState,
                        // together with the failed ids passed in. The stream is batched 25 at a
                        // time with Buffer. Each batch is looked up on the server, then deleted,
                        // registered, staged and confirmed. SelectMany flattens the per-message
                        // results, and ToListAsync waits for the whole folder before the token is
                        // read.
                        if (retryNr > 0)
                        {
                            _featureHelper.Logger.Information($"Processing failed objects #{retryNr}");
                        }

                        // Get unsynchronized items
                        List<ResultBackupMessage> resultsBackupDriveItems = await
                                                    _ewsProvider.GetSynchronizeMessagesAsync(
                                                        taskDetails,
                                                        localUnprotectedItems,
                                                        container.ExternalSourceId,
                                                        localSynchronizationState,
                                                            _savefilesToFilesystemParallelRunner.OnThrottling,
                                                        taskDetails.CancellationSource.Token)
                                                    .Buffer(25)
                                                    .SelectAwait(async chunk =>
                                                        await DecorateMessageWithActionAsync(
                                                            taskDetails,
                                                            chunk.ToList()))
                                                        .SelectMany(
                                                            executeMessages =>
                                                                ExecuteMessageFileOnFileSystem(
                                                                    executeMessages.ToList(),
                                                                    taskDetails,
                                                                    container))
                                                        .ToListAsync();

                        // Read only after ToListAsync has drained the stream, so the token covers
                        // the whole pass. Assigning it to localSynchronizationState as well makes
                        // a retry pass continue from here, not from the token the first pass
                        // started with.
                        if (_ewsProvider.SynchronizationToken != null &&
                            _ewsProvider.SynchronizationToken.IsSet)
                        {
                            processedSynchronizationStates[OptionalPropertiesNames.LocalSynchronizationToken +
                                                            container.ExternalSourceId] =
                                                                (localSynchronizationState =
                                                                _ewsProvider.SynchronizationToken);
                        }

                        // Splits this pass's results. Failures become the next pass's input.
                        // Successes are kept only when they were on the server's unprotected list,
                        // because those entries must be deleted from that list afterwards.
                        var(unprotectedItems, protectedItems) = PartitionMessagesByStatus(resultsBackupDriveItems,
                                                                                          serverUnprotectedObjects);

                        // The list keep files that must be synchronize in next round because they never
                        // sync. E.g fancy file names like "Non classe #!@<#!@<#!@<#!@<#@!<#!@<.jpg".

                        // We should add only items that have been success for updating cache.
                        foreach (var item in protectedItems)
                            localProtectedItems.Add(item.Key, item.Value);

                        // Remove unprotected items
                        localUnprotectedItems.Clear();
                        // Only this pass's failures are carried forward. Items that succeeded drop
                        // out, which lets the loop condition end early once everything passed.
                        localUnprotectedItems = unprotectedItems;

                        // Limits only for unprotected items
                    }
                    while (++retryNr <= _configuration.Retries && localUnprotectedItems.Any());

                    // Send again objects that are not already protected
                    await SendUnprotectedMessagesAsync(taskDetails, localUnprotectedItems, localProtectedItems);
                }
            }
            finally
            {
                // Runs whether the try block finished or threw, so tokens captured for containers
                // already processed are stored. A token enters the map only after its sync call
                // completed, so a container interrupted mid-stream is not written by this call.
                await SendSynchronizationTokensAsync(processedSynchronizationStates, taskDetails);
            }
        }

        /// <summary>
        /// Mirrors archive folder changes onto server containers. workingContainers starts as the
        /// known containers keyed by guid and is updated in place as each folder is handled. The
        /// async LINQ chain pulls one folder at a time, so each decision sees the containers
        /// created, moved or deleted for earlier folders; this lets a parent created earlier in the
        /// same pass be found by its children. Returns the live containers and one result per
        /// folder change.
        /// </summary>
        private async Task<(IReadOnlyCollection<ProtectedObjectDetails> Containers,
                            IReadOnlyCollection<ResultBackupMailFolder> MailFolders)>
                                SynchronizeMailFoldersStructureAsync(
                                    IReadOnlyCollection<ProtectedObjectDetails> protectedContainers,
                                    IUserCloudTask taskDetails,
                                    SynchronizationToken synchronizationState)
        {
            // With ForceFullBackup, only the root container at /office365 named archive is kept,
            // and every folder is classified Add against that root. Otherwise every container
            // passed in, deleted ones included, forms the starting map keyed by guid.
            var workingContainers = new ConcurrentDictionary<string, ProtectedObjectDetails>(
                                    (!taskDetails.Options.ForceFullBackup ? protectedContainers
                                                        .ToDictionary(
                                                            kvp => kvp.Guid,
                                                            kvp => kvp)
                                    : protectedContainers
                                                        .Where(c => c.Path == "/office365" &&
                                                               c.Name == "archive")
                                                        .ToDictionary(
                                                            kvp => kvp.Guid,
                                                            kvp => kvp)));

            // Getting all sync folders
            var syncMailFolders = await _ewsProvider.GetSynchronizeArchiveFoldersAsync(synchronizationState)
                                                    .ToListAsync();

            // Reports the number of folder changes returned by the folder sync to the task's
            // progress, before any folder is handled.
            _featureHelper.SetProgress(
                taskDetails,
                null,
                null,
                syncMailFolders.Count());

            // We should map sync folders retrieved to decorate with action taken
            var resultMailFolders = await syncMailFolders
                                                .ToAsyncEnumerable()
                                                .Select(container =>
                                                    DecorateMailFolderWithActionAsync(
                                                                        workingContainers,
                                                                        container,
                                                                        taskDetails))
                                                .SelectAwait(async decoratedMailFolder =>
                                                {
                                                    // A failure while handling one folder becomes a
                                                    // failed result for that folder, so the rest of the
                                                    // tree is still processed. Only cancellation and
                                                    // task-interrupting errors escape.
                                                    try
                                                    {
                                                        // Action values are flags. The combined cases
                                                        // Move|Rename and Update|Undelete match only those
                                                        // exact values, so any other combination falls to
                                                        // default, throws NotSupportedException, and the
                                                        // catch below turns it into a failed result.
                                                        switch (decoratedMailFolder.Action)
                                                        {
                                                            // Unknown comes from a decoration error that was
                                                            // already logged and recorded with the error
                                                            // handler, so the folder is only reported as not
                                                            // backed up.
                                                            case Office365ChangeType.Unknown:
                                                            {
                                                                return new ResultBackupMailFolder(
                                                                                    decoratedMailFolder.ExternalId,
                                                                                    decoratedMailFolder
                                                                                        .MailFolder,
                                                                                    decoratedMailFolder
                                                                                        .Action,
                                                                                    false);
                                                            }

                                                            // The folder already matches its container, or a
                                                            // deletion needs no work. It is counted as a skipped
                                                            // directory but reported backed up, so the loop
                                                            // after the pass logs it as succeeded.
                                                            case Office365ChangeType.None:
                                                            {
                                                                _featureHelper.SetProgress(
                                                                    taskDetails,
                                                                    null,
                                                                    null,
                                                                    null,
                                                                    new Counter(skippedDirectories: 1));

                                                                return new ResultBackupMailFolder(
                                                                                    decoratedMailFolder.ExternalId,
                                                                                    decoratedMailFolder
                                                                                        .MailFolder,
                                                                                    decoratedMailFolder
                                                                                        .Action,
                                                                                    true);
                                                            }

                                                            // Creates the container under the decorated parent.
                                                            // It is named after the folder's display name, uses
                                                            // the folder's unique id as external source id, and
                                                            // takes the current time in Unix milliseconds as
                                                            // last write time.
                                                            case Office365ChangeType.Add:
                                                            {
                                                                var processedContainer =
                                                                    await CreateContainer(
                                                                        taskDetails,
                                                                        decoratedMailFolder.Parent,
                                                                        decoratedMailFolder
                                                                                    .MailFolder
                                                                                    .DisplayName,
                                                                        DateTimeOffset.UtcNow
                                                                            .ToUnixTimeMilliseconds(),
                                                                        decoratedMailFolder
                                                                            .MailFolder.Id.UniqueId);

                                                                // Success needs both a created container with a guid
                                                                // and a new key in workingContainers. Registering it
                                                                // there lets this folder's children, handled later,
                                                                // find it as their parent through its external id.
                                                                var addContainer =
                                                                        processedContainer?.Guid !=
                                                                        null &&
                                                                        workingContainers
                                                                            .TryAdd(
                                                                                processedContainer
                                                                                            .Guid,
                                                                                processedContainer);

                                                                return new ResultBackupMailFolder(
                                                                                        decoratedMailFolder.ExternalId,
                                                                                        decoratedMailFolder
                                                                                            .MailFolder,
                                                                                        decoratedMailFolder
                                                                                            .Action,
                                                                                        addContainer);
                                                            }

                                                            // Move passes the new parent and no name, Rename
                                                            // passes the new name and no parent, and Move|Rename
                                                            // passes both. A null argument makes
                                                            // MoveOrRenameContainerAsync keep the old parent or
                                                            // name.
                                                            case Office365ChangeType.Move:
                                                            case Office365ChangeType.Move | Office365ChangeType.Rename:
                                                            case Office365ChangeType.Rename:
                                                            {
                                                                var(updated, response) =
                                                                    await
                                                                        MoveOrRenameContainerAsync(
                                                                            taskDetails,
                                                                            workingContainers,
                                                                            decoratedMailFolder
                                                                                .LastVersion?.Guid,
                                                                            decoratedMailFolder
                                                                                .Action,
                                                                            decoratedMailFolder
                                                                                .Action ==
                                                                                Office365ChangeType.Move
                                                                            ||
                                                                            decoratedMailFolder
                                                                                .Action ==
                                                                            (Office365ChangeType
                                                                                .Move |
                                                                             Office365ChangeType
                                                                                .Rename) ?
                                                                            decoratedMailFolder.Parent
                                                                            : null,

                                                                            decoratedMailFolder
                                                                                .Action ==
                                                                            Office365ChangeType
                                                                                .Rename ||
                                                                            decoratedMailFolder
                                                                                .Action ==
                                                                                (Office365ChangeType
                                                                                    .Move |
                                                                            Office365ChangeType
                                                                                .Rename) ?
                                                                            decoratedMailFolder
                                                                                .MailFolder
                                                                                .DisplayName : null)
                                                                ;

                                                                // The response holds the recreated root and
                                                                // descendants under new guids. The old entries were
                                                                // already marked deleted in place, so only the new
                                                                // ones stay in the returned live set.
                                                                foreach (var datum in response)
                                                                {
                                                                    // Add the new folder to control the errors
                                                                    // of next ones
                                                                    workingContainers.TryAdd(
                                                                        datum.Guid,
                                                                        datum);
                                                                }

                                                                // The recreated containers travel on the result,
                                                                // which is where ExecuteTaskAsync looks for
                                                                // containers produced by a move or rename.
                                                                return new ResultBackupMailFolder(
                                                                                            decoratedMailFolder.ExternalId,
                                                                                            decoratedMailFolder
                                                                                                .MailFolder,
                                                                                            decoratedMailFolder
                                                                                                .Action,
                                                                                            updated,
                                                                                            response
                                                                                                .ToList()
                                                                                                );
                                                            }

                                                            // Revives the last version and writes the folder's
                                                            // current unique id as its external source id,
                                                            // keeping the stored path. Its parent and name are
                                                            // not changed here.
                                                            case Office365ChangeType.Update | Office365ChangeType.Undelete:
                                                            case Office365ChangeType.Undelete:
                                                            case Office365ChangeType.Update:
                                                            {
                                                                // Passing false as isRemoved puts Deleted = false in
                                                                // the patch, and the non-blank unique id is sent as
                                                                // the external source id.
                                                                var(updated, updateContainer) =
                                                                    await UpdateContainer(
                                                                        taskDetails,
                                                                        decoratedMailFolder
                                                                            .LastVersion?.Guid,
                                                                        false,
                                                                        decoratedMailFolder.MailFolder.Id.UniqueId,
                                                                        decoratedMailFolder.LastVersion?.Path
                                                                        );

                                                                // On success, the entry under the last version's
                                                                // guid is replaced with the server's copy. It then
                                                                // counts as live for later parent lookups and in the
                                                                // returned set.
                                                                if (updated)
                                                                    workingContainers[
                                                                        decoratedMailFolder.LastVersion?.Guid] =
                                                                        updateContainer;

                                                                return new ResultBackupMailFolder(
                                                                                decoratedMailFolder.ExternalId,
                                                                                decoratedMailFolder
                                                                                    .MailFolder,
                                                                                decoratedMailFolder
                                                                                    .Action,
                                                                                updated);
                                                            }

                                                            // Removes the container on the server, then marks it
                                                            // and its descendants deleted in workingContainers.
                                                            // Later folders then cannot pick them as parents,
                                                            // and the message loop skips them. The local marks
                                                            // are set whatever the server call returned.
                                                            case Office365ChangeType.Delete:
                                                            {
                                                                var removed =
                                                                    await RemoveContainerAsync(
                                                                        taskDetails,
                                                                        decoratedMailFolder
                                                                            .LastVersion);

                                                                // Unreliable. Two messages with
                                                                // same key can be at same container
                                                                // This code cause exceptions in past
                                                                // related with already added keys
                                                                // in dictionary
                                                                var lastVersion =
                                                                    workingContainers[
                                                                        decoratedMailFolder
                                                                            .LastVersion?.Guid];

                                                                lastVersion.Deleted = true;

                                                                // GetChildrenByPath matches by path prefix, so
                                                                // descendants at every depth are marked, not only
                                                                // direct children.
                                                                foreach (var
                                                                    workingContainersFilteredByPath
                                                                    in
                                                                    GetChildrenByPath(
                                                                        workingContainers,
                                                                        lastVersion))
                                                                {
                                                                    workingContainersFilteredByPath.Value
                                                                        .Deleted = true;
                                                                }

                                                                return new ResultBackupMailFolder(
                                                                                    decoratedMailFolder.ExternalId,
                                                                                    decoratedMailFolder
                                                                                        .MailFolder,
                                                                                    decoratedMailFolder
                                                                                        .Action,
                                                                                    removed);
                                                            }

                                                            // Reached for any action value or flag combination
                                                            // not listed in the cases above.
                                                            default:
                                                                throw new NotSupportedException(
                                                                    $"Action {decoratedMailFolder.Action} is not "
                                                                    + $"implemented yet");
                                                        }
                                                    }
                                                    catch (OperationCanceledException)
                                                    {
                                                        // Cancellation is rethrown so a cancelled task stops
                                                        // instead of reporting every remaining folder as
                                                        // failed.
                                                        throw;
                                                    }
                                                    catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
                                                    {
                                                        // Errors that the task state handler classes as
                                                        // interrupting end the whole run instead of failing
                                                        // one folder.
                                                        throw;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Only logged; unlike the decoration step, nothing
                                                        // is written to the error handler for this folder
                                                        // here.
                                                        _featureHelper.Logger.ErrorWithSource(
                                                            ex,
                                                            "{FeatureName} --- {MethodName} has thrown an "
                                                            + "exception",
                                                            nameof(ArchiveMailboxBackup),
                                                            nameof(SynchronizeMailFoldersStructureAsync));

                                                        return new ResultBackupMailFolder(
                                                                            decoratedMailFolder.ExternalId,
                                                                            decoratedMailFolder
                                                                                .MailFolder,
                                                                            decoratedMailFolder
                                                                                .Action,
                                                                            false);
                                                    }
                                                })
                                        .ToListAsync();

            // Progress and the per-folder status log are written after all folders are handled.
            // None results are counted here as successful directories as well, since the skip
            // counter was added during the pass.
            foreach (var resultBackupMailFolder in resultMailFolders)
            {
                if (resultBackupMailFolder.BackedUp)
                {
                    _featureHelper.SetProgress(
                        taskDetails,
                        null,
                        null,
                        null,
                        new Counter(successfulDirectories: 1));

                    _featureHelper.Logger.Information(
                            "{@containerType} '{@cloudContainerId}', action '{@action}', status 'succeeded'",
                            ProtectedObjectType.Archive,
                            resultBackupMailFolder.ExternalId,
                            resultBackupMailFolder.Action);
                }
                else
                {
                    _featureHelper.Logger.
                            Error("{@containerType} '{@cloudContainerId}', action '{@action}', status 'failed'",
                                  ProtectedObjectType.Archive,
                                  resultBackupMailFolder.ExternalId,
                                  resultBackupMailFolder.Action);
                }
            }

            // Containers deleted, or replaced by a move or rename, are dropped, and the message
            // loop then runs once per remaining container.
            return (Containers: workingContainers.Values
                                        .Where(c => !c.Deleted)
                                        .ToList(),
                    MailFolders: resultMailFolders);
        }

        /// <summary>
        /// Decides the change for one folder by comparing it with the known containers; it runs
        /// synchronously. Delete is decided from external-id matches alone. Other changes also add
        /// same-name containers under the same parent as candidates and pick a last version, giving
        /// Add, None, Update|Undelete, Move, Rename or Move|Rename in that order of checks.
        /// Example: a folder renamed from Projects to Work under an unchanged parent, with no other
        /// Work there, has one candidate; it is live with the same id, so Rename is the first test
        /// that matches. Any exception yields Unknown.
        /// </summary>
        private
        DetailsBackupMailFolder
            DecorateMailFolderWithActionAsync(
                                IReadOnlyDictionary<string,
                                ProtectedObjectDetails> protectedContainers,
                                FolderChange container,
                                IUserCloudTask taskDetails)
        {
            try
            {
                // Check preconditions and identify what to do
                if (taskDetails.Options.ForceFullBackup)
                {
                    // A full backup ignores history: every folder is an Add under its live parent,
                    // which must already be in the map from an earlier folder in the same pass.
                    return new DetailsBackupMailFolder(
                                container.FolderId.UniqueId,
                                container.Folder,
                                Office365ChangeType.Add,
                                GetParentFolder(protectedContainers, container));
                }

                // Candidates whose external id equals the folder id string. The list may hold live
                // and deleted versions of the same folder.
                var containerByExternalSourceId = protectedContainers.Values
                                                                     .Where(c => c.ExternalSourceId ==
                                                                            container.FolderId.ToString())
                                                                     .ToList();

                // Delete needs exactly one live version. If none are known or all are deleted,
                // nothing is removed (None). One live plus any number deleted gives Delete of the
                // live one. Two or more live throw and end as Unknown. Example: 3 matches with 2
                // deleted gives Delete; 3 matches with 1 deleted throws.
                if (container.ChangeType == ChangeType.Delete)
                {
                    if (!containerByExternalSourceId.Any())
                    {
                        // Already deleted or never backup
                        return new DetailsBackupMailFolder(
                                container.FolderId.UniqueId,
                                container.Folder,
                                Office365ChangeType.None);
                    }

                    // We must find out if we have several external folders mapped to the same folder path
                    var listOfDeletedFolders = containerByExternalSourceId.FindAll(
                                                                                v =>
                                                                                        v.Deleted);

                    if (containerByExternalSourceId.Count == listOfDeletedFolders.Count)
                    {
                        return new DetailsBackupMailFolder(
                            container.FolderId.UniqueId,
                            container.Folder,
                            Office365ChangeType.None);
                    }

                    if (containerByExternalSourceId.Count != listOfDeletedFolders.Count + 1)
                    {
                        throw new Exception("Unexpected error while marking container as removed.");
                    }

                    ProtectedObjectDetails protectedObject = containerByExternalSourceId.First(v => !v.Deleted);

                    return new DetailsBackupMailFolder(
                        container.FolderId.UniqueId,
                        container.Folder,
                        Office365ChangeType.Delete,
                        lastVersion: protectedObject);
                }

                // After delete we avoid find a valid parent again and again. Then try to find the folder in backup
                var parent = GetParentFolder(protectedContainers, container);

                // Also considers containers with the folder's display name under the same parent
                // but another external id, so a folder that returns under a new id can match its
                // earlier container by name. The parent lookup just above throws when the parent
                // has no live container, which turns the folder into Unknown.
                containerByExternalSourceId.AddRange(
                    protectedContainers.Values.Where(c => c.ExternalSourceId !=
                                                          container.FolderId.ToString() &&
                                                          c.Name == container.Folder.DisplayName &&
                                                          c.ParentGuid == parent.Guid));

                // Picks the last version. A single candidate is taken as is. If every candidate is
                // deleted, which is also true for an empty list, it takes the one with the same
                // parent and name, or null. Otherwise it takes the first live candidate.
                ProtectedObjectDetails lastVersion =
                    containerByExternalSourceId.Count == 1 ?
                        containerByExternalSourceId.FirstOrDefault()
                        : containerByExternalSourceId.All(v => v.Deleted) ?
                            containerByExternalSourceId
                                .FirstOrDefault(v => v.ParentGuid == parent.Guid
                                                     && v.Name == container.Folder.DisplayName)
                            : containerByExternalSourceId
                                .FirstOrDefault(v => !v.Deleted);

                // No earlier container fits, so the folder is treated as new.
                if (lastVersion == null)
                {
                    return new DetailsBackupMailFolder(
                                container.FolderId.UniqueId,
                                container.Folder,
                                Office365ChangeType.Add,
                                parent);
                }

                // Live, with the same name, parent and external id: nothing changed since the last
                // backup.
                if (!lastVersion.Deleted && lastVersion.Name == container.Folder.DisplayName &&
                    lastVersion.ParentGuid == parent.Guid &&
                    lastVersion.ExternalSourceId == container.FolderId.ToString())
                {
                    // Folder already backup
                    return new DetailsBackupMailFolder(
                                container.FolderId.UniqueId,
                                container.Folder,
                                Office365ChangeType.None,
                                parent,
                                lastVersion: lastVersion);
                }

                // A deleted version, or one matched only by name under another external id, is
                // revived and relinked to the current folder id instead of getting a second
                // container.
                if (lastVersion.Deleted || lastVersion.ExternalSourceId !=
                    container.FolderId.ToString())
                {
                    // Undelete folder and send new externalSourceId
                    return new DetailsBackupMailFolder(
                        container.FolderId.UniqueId,
                        container.Folder,
                        Office365ChangeType.Update | Office365ChangeType.Undelete,
                        parent,
                        lastVersion: lastVersion);
                }

                // Same name under a different parent is a move. newParent is looked up as the live
                // container whose external id is the folder's parent unique id, the key the parent
                // was found with above.
                if (lastVersion.Name == container.Folder.DisplayName &&
                    lastVersion.ParentGuid != parent.Guid)
                {
                    ProtectedObjectDetails newParent = protectedContainers.Values
                                                                    .FirstOrDefault(c =>
                                                                                        c.ExternalSourceId ==
                                                                                        container.Folder
                                                                                            .ParentFolderId.UniqueId &&
                                                                                        c.Deleted == false);

                    return newParent != null
                            ? new DetailsBackupMailFolder(
                                container.FolderId.UniqueId,
                                container.Folder,
                                Office365ChangeType.Move,
                                newParent,
                                lastVersion: lastVersion)
                            : throw new InvalidOperationException(
                                $"Can't find new parent for folder {container.Folder.Id}");
                }

                // Same parent with a different name is a rename.
                if (lastVersion.Name != container.Folder.DisplayName &&
                    lastVersion.ParentGuid == parent.Guid)
                {
                    return new DetailsBackupMailFolder(
                        container.FolderId.UniqueId,
                        container.Folder,
                        Office365ChangeType.Rename,
                        parent,
                        lastVersion: lastVersion);
                }

                // Remaining case: both the name and the parent differ from the last version.
                return new DetailsBackupMailFolder(
                    container.FolderId.UniqueId,
                    container.Folder,
                    Office365ChangeType.Move | Office365ChangeType.Rename,
                    parent,
                    lastVersion: lastVersion);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The error is recorded under the folder's unique id. The Unknown result then
                // makes the folder pass report the folder as not backed up.
                _featureHelper.Logger.ErrorWithSource(
                    ex,
                    "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ArchiveMailboxBackup),
                    nameof(DecorateMailFolderWithActionAsync));
                _featureHelper.ErrorHandler.SetError(container.Folder.Id.UniqueId, ex);

                return new DetailsBackupMailFolder(
                                container.FolderId.UniqueId,
                                container.Folder,
                                Office365ChangeType.Unknown);
            }
        }

        /// <summary>
        /// Finds the single live container whose external id is the folder's parent unique id.
        /// Throws InvalidOperationException when none exists; SingleOrDefault also throws when two
        /// live containers share that id. In both cases the caller's catch marks the folder
        /// Unknown.
        /// </summary>
        private
        ProtectedObjectDetails GetParentFolder(
                                    IReadOnlyDictionary<string, ProtectedObjectDetails> protectedContainers,
                                    FolderChange container)
        {
            return protectedContainers.Values
                                      .SingleOrDefault(c =>
                                                           c.ExternalSourceId ==
                                                           container.Folder.ParentFolderId.UniqueId &&
                                                           c.Deleted == false)
                    ?? throw new InvalidOperationException(
                        $"Can't find parent for folder {container.Folder.Id}");
        }

        /// <summary>
        /// Looks up each message of a chunk on the server by its unique id, one request per
        /// message, in order. Each is rebuilt as Delete or Add with the guid of the last
        /// Message-typed protected object found, or null. Messages that already carry an exception
        /// pass through unchanged; a failing lookup gives Unknown with the exception. So only
        /// Delete, Add or Unknown-with-exception come out, and ExecuteMessageFileOnFileSystem
        /// relies on that.
        /// </summary>
        private async Task<IReadOnlyCollection<DetailsBackupMessage>>
                DecorateMessageWithActionAsync(
                            IUserCloudTask taskDetails,
                            IReadOnlyCollection<DetailsBackupMessage> messagesList)
        {
            return await
                messagesList
                .ToAsyncEnumerable()
                .SelectAwait(
                    async message =>
                    {
                        if (message.Exception != null)
                        {
                            return message;
                        }

                        string externalSourceId = message.EmailMessage.Id.UniqueId;
                        try
                        {
                            _featureHelper.Logger.Verbose("Start decorate message {message}", externalSourceId);
                            // Every change other than Delete becomes Add, so modified messages go
                            // through the same metadata and staging path as new ones.
                            var action = message.Action == Office365ChangeType.Delete
                                            ? Office365ChangeType.Delete
                                            : Office365ChangeType.Add;

                            // When several protected objects share the external id, the last
                            // Message-typed one in the server's order is used.
                            var protectedObject = (await
                                _selridorRestService
                                .GetProtectedObjectsByExternalIdAsync(
                                   externalSourceId,
                                   taskDetails.CancellationSource.Token))
                                .LastOrDefault(o => o.Type == ProtectedObjectType.Message);

                            var protectedObjectGuid = protectedObject?.Guid;
                            _featureHelper.Logger
                                .Verbose("Finish Decorate message {Message} - {action}",
                                externalSourceId, action);

                            // Attachments, metadata response and exception are left empty here.
                            // Attachments are filled later, and only for Add messages that report
                            // having attachments.
                            return new DetailsBackupMessage(
                                        message.EmailMessage,
                                        action,
                                        null,
                                        protectedObjectGuid,
                                        null,
                                        message.MessageCalendarMethod,
                                        null);
                        }
                        catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            _featureHelper.Logger.ErrorWithSource(
                                ex,
                                "has thrown an exception",
                                nameof(ArchiveMailboxBackup),
                                nameof(DecorateMessageWithActionAsync));
                            // The error stays recorded for this id until a later successful
                            // confirmation clears it in ExecuteMessageFileOnFileSystem.
                            _featureHelper.ErrorHandler.SetError(externalSourceId, ex);

                            return new DetailsBackupMessage(
                                            message.EmailMessage,
                                            Office365ChangeType.Unknown,
                                            null,
                                            null,
                                            null,
                                            message.MessageCalendarMethod,
                                            ex);
                        }
                    })
                .ToListAsync();
        }

        /// <summary>
        /// Processes one decorated chunk for a container and yields one result per message: first
        /// the messages that already failed, then deletions, then saves. Saves go through four
        /// ordered stages: attachment details, metadata registration (which issues the protected
        /// object and version guids), parallel staging of the bytes, and confirmation. Each stage
        /// needs the previous one's output, so their order cannot change.
        /// </summary>
        private async
        IAsyncEnumerable<ResultBackupMessage>
                ExecuteMessageFileOnFileSystem(
                            IReadOnlyCollection<DetailsBackupMessage> executeMessages,
                            IUserCloudTask taskDetails,
                            ProtectedObjectDetails container)
        {
            // Copied to a list so the chunk can be filtered twice, once for failures and once for
            // the action lookup.
            var previousIterationMessages = executeMessages.ToList();

            // Failed lookups become failed results with size 0 that keep their exception, so they
            // reach the retry bookkeeping in ExecuteTaskAsync.
            foreach (var message in
                    previousIterationMessages.Where(w => w.Exception != null))
            {
                yield return new ResultBackupMessage(
                                message.EmailMessage,
                                message.Action,
                                false,
                                0,
                                exception: message.Exception);
            }

            // Filter messages only where files has not exception. E.g: DataOwner has not permissions for share
            // drive
            // When filtering, we have to keep old messages and
            // actualize the new ones to control the progress folder

            var filterByAction = previousIterationMessages.Where(w => w.Exception == null)
                                                          .ToLookup(m => m.Action);

            // Indexing a lookup with an action that has no entries gives an empty sequence, so a
            // chunk without deletions sends no delete requests.
            var messageRemoveResponse = await
                         RemoveItems(
                             filterByAction[Office365ChangeType.Delete].ToList(),
                             container);

            foreach (var messageRemove in messageRemoveResponse)
            {
                if (messageRemove.BackedUp)
                {
                    // Counter(1) is added once per successful deletion; failed deletions add
                    // nothing to progress.
                    _featureHelper.SetProgress(
                                            taskDetails,
                                            null,
                                            null,
                                            null,
                                            new Counter(1));
                }

                yield return messageRemove;
            }

            // Add attachments information to messages that have attachments
            var messagesToSave = await filterByAction[Office365ChangeType.Add]
                                        .ToAsyncEnumerable()
                                        .SelectAwait(async detailsMessage =>
                                        {
                                            _featureHelper.Logger.Verbose(
                                                "Get attachments information {message}",
                                                detailsMessage.EmailMessage.Id.UniqueId);

                                            // Attachment details are fetched only for messages
                                            // flagged HasAttachments. The others keep the list
                                            // they came with, which decoration left null.
                                            if (!detailsMessage.EmailMessage.HasAttachments)
                                            {
                                                return detailsMessage;
                                            }

                                            // One provider call per message, in order, with the
                                            // runner's throttling callback.
                                            var attachmentsInformation =
                                                await _ewsProvider.GetAttachmentsInformationAsync(
                                                    detailsMessage.EmailMessage.Id.UniqueId,
                                                    _savefilesToFilesystemParallelRunner.OnThrottling);

                                            return new DetailsBackupMessage(
                                                            detailsMessage.EmailMessage,
                                                            detailsMessage.Action,
                                                            attachmentsInformation,
                                                            detailsMessage.Guid,
                                                            null,
                                                            detailsMessage.MessageCalendarMethod,
                                                            null);
                                        })
                                        .ToListAsync();

            // Returns the messages with a metadata response attached. Invalid responses mark items
            // that must not be staged, and a message the server leaves out of its response drops
            // out at this point.
            var saveMetadataAnswer = await
                        SendMetadataFiles(
                            messagesToSave,
                            container,
                            taskDetails.CancellationSource.Token);

            // Stages the messages concurrently through the shared runner. The lambda hands the
            // runner a factory, so the runner starts each save itself. Each save returns a
            // StageBackupMessage, failed ones included.
            var stageBackupResponse = await _savefilesToFilesystemParallelRunner
                                                .RunParallelAsync(
                                                    saveMetadataAnswer,
                                                    message =>
                                                    () => SaveFilesToFileSystemAsync(
                                                            message,
                                                            taskDetails,
                                                            _savefilesToFilesystemParallelRunner.OnThrottling,
                                                            taskDetails.CancellationSource.Token));

            // Gives the final per-message results: an item counts as backed up only when it was
            // staged and the server accepted its version.
            var confirmationSaveFiles = await SendConfirmationSavedFilesAsync(
                                                    stageBackupResponse,
                                                    taskDetails.CancellationSource.Token);

            // Successful items add progress and clear any error recorded for the id earlier in
            // this or a previous pass. Failures are logged at information level and keep their
            // recorded error.
            foreach (var confirmationSaveFileResult in confirmationSaveFiles)
            {
                if (confirmationSaveFileResult.BackedUp)
                {
                    _featureHelper.Logger
                                  .Information("{FileType} '{EmailId}', action '{Action}', status 'completed'",
                                                    ProtectedObjectType.Message,
                                                    confirmationSaveFileResult.EmailMessage.Id.UniqueId,
                                                    confirmationSaveFileResult.Action);

                    _featureHelper.SetProgress(
                                        taskDetails,
                                        null,
                                        null,
                                        null,
                                        new Counter(1));

                    _featureHelper.ErrorHandler.ClearError(confirmationSaveFileResult.EmailMessage.Id.UniqueId);
                }
                else
                {
                    _featureHelper.Logger
                                  .Information("{FileType} '{EmailId}', action '{Action}', status 'failed'",
                                                    ProtectedObjectType.Message,
                                                    confirmationSaveFileResult.EmailMessage.Id.UniqueId,
                                                    confirmationSaveFileResult.Action);
                }

                yield return confirmationSaveFileResult;
            }
        }

        /// <summary>
        /// Deletes the server copies of removed messages in this container. Each id is looked up,
        /// keeping live Message objects whose parent is this container, and those are deleted one
        /// by one. An id with no such object counts as already removed and succeeds without a call.
        /// An error on one item fails only that item; an error while building the maps, such as a
        /// repeated id in the input, fails the whole list.
        /// </summary>
        private async
        Task<IReadOnlyCollection<ResultBackupMessage>>
                RemoveItems(
                    IReadOnlyCollection<DetailsBackupMessage> filterToDelete,
                    ProtectedObjectDetails container)
        {
            try
            {
                // Filter already deleted items and remove deleted from list.
                var kvpRequest = filterToDelete.Select(detailsBackupMessage =>
                    new ValueTuple<string, DetailsBackupMessage>(
                        detailsBackupMessage.EmailMessage.Id.UniqueId,
                        detailsBackupMessage)).ToDictionary(kvp => kvp.Item1, kvp => kvp.Item2);

                var answer = new List<ProtectedObjectDetails>();
                foreach (var externalSourceId in kvpRequest.Keys)
                {
                    answer.AddRange((await _selridorRestService.GetProtectedObjectsByExternalIdAsync(externalSourceId, CancellationToken.None))
                        .Where(po => !po.Deleted && po.ParentGuid == container.Guid && po.Type == ProtectedObjectType.Message));
                }

                // Keyed by external id. If two live messages in the container share one,
                // ToDictionary throws and the outer catch fails every item.
                var kvpResponse = answer.ToDictionary(kvp => kvp.ExternalSourceId, kvp => kvp);

                // Pairs each requested message with its server object, or with null when none was
                // found.
                return await kvpRequest.Select(request => kvpResponse.TryGetValue(
                                                                    request.Key,
                                                                    out _) ?
                                                              (kvpRequest[request.Key],
                                                               kvpResponse[request.Key])
                                                              : (kvpRequest[request.Key], (ProtectedObjectDetails)null))
                                  .ToAsyncEnumerable()
                                  .SelectAwait(async item =>
                                  {
                                      try
                                      {
                                          _featureHelper.Logger
                                                        .Verbose("Remove message {message}",
                                                                 item.Item1.EmailMessage.Id.UniqueId);
                                          // No live server object in this container: reported as a
                                          // successful delete.
                                          if (item.Item2?.Guid == null)
                                          {
                                              return new ResultBackupMessage(
                                                                    item.Item1.EmailMessage,
                                                                    Office365ChangeType.Delete,
                                                                    true,
                                                                    0,
                                                                    tempGuid: item.Item1.EmailMessage.Id
                                                                                           .UniqueId);
                                          }

                                          // The server's boolean becomes BackedUp, so a refused
                                          // delete is carried into the next pass like any other
                                          // failure.
                                          var result = await _selridorRestService.DeleteProtectedObjectAsync(item.Item2.Guid, CancellationToken.None);
                                          return new ResultBackupMessage(
                                                                    item.Item1.EmailMessage,
                                                                    Office365ChangeType.Delete,
                                                                    result,
                                                                    0,
                                                                    tempGuid: item.Item1.EmailMessage.Id
                                                                                           .UniqueId);
                                      }
                                      catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
                                      {
                                          throw;
                                      }
                                      catch (Exception ex)
                                      {
                                          _featureHelper.Logger.ErrorWithSource(
                                              ex,
                                              "has thrown an exception",
                                              nameof(ArchiveMailboxBackup),
                                              nameof(RemoveItems));
                                          _featureHelper.ErrorHandler.SetError(
                                              item.Item1.EmailMessage.Id.UniqueId,
                                              ex);

                                          return new ResultBackupMessage(
                                                                    item.Item1.EmailMessage,
                                                                    Office365ChangeType.Delete,
                                                                    false,
                                                                    0,
                                                                    tempGuid: item.Item1.EmailMessage.Id
                                                                                           .UniqueId);
                                      }
                                  })
                  .ToListAsync();
            }
            catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.ErrorWithSource(
                                            ex,
                                            "has thrown an exception",
                                            nameof(ArchiveMailboxBackup),
                                            nameof(RemoveItems));

                // returns fails for all
                foreach (var s in filterToDelete)
                {
                    _featureHelper.ErrorHandler.SetError(s.EmailMessage.Id.UniqueId, ex);
                }

                return filterToDelete.Select(
                                        s =>
                                            new ResultBackupMessage(
                                                                s.EmailMessage,
                                                                Office365ChangeType.Delete,
                                                                false,
                                                                0,
                                                                tempGuid: s.EmailMessage.Id.UniqueId)
                                    )
                                    .ToList();
            }
        }

        /// <summary>
        /// Registers each message's metadata with the server and attaches the response. Duplicates
        /// of one id in the chunk collapse to the copy with the newest LastModifiedTime, and the
        /// others get an invalid response so staging skips them. Example: ids A, A, B with A
        /// modified at 10:00 and 10:05 sends the 10:05 A and B, and returns the 10:00 A as invalid.
        /// ServerException and interrupting errors escape; any other failure marks the whole input
        /// invalid.
        /// </summary>
        private async Task<List<DetailsBackupMessage>>
                SendMetadataFiles(
                            IReadOnlyCollection<DetailsBackupMessage> detailsBackupMessageList,
                            ProtectedObjectDetails container,
                            CancellationToken cancellationToken)
        {
            try
            {
                var originalVersionByGroup = detailsBackupMessageList
                                                .GroupBy(g => g.EmailMessage.Id.UniqueId)
                                                .Select(
                                                    s =>
                                                    {
                                                        var orderDescending =
                                                            s.OrderByDescending(
                                                                o => o.EmailMessage.LastModifiedTime);
                                                        // Sorted newest first, so index 0 is kept and the
                                                        // range 1.. holds older duplicates. A group always
                                                        // has at least one element, so last[0] exists.
                                                        var last = orderDescending.ToArray();
                                                        return new
                                                        {
                                                            Item = last[0],
                                                            Duplicates = last[1..]
                                                        };
                                                    })
                                                    .ToList();

                // Older duplicates are logged and given a response with IsValid false and empty
                // guids.
                var result = originalVersionByGroup.SelectMany(s => s.Duplicates)
                    .Select(s =>
                    {
                        _featureHelper.Logger.Warning(
                            "Skip send metadata for duplicate {item}", s.EmailMessage.Id);
                        return new DetailsBackupMessage(
                            s.EmailMessage,
                            s.Action,
                            null,
                            s.Guid,
                            new FileMetadataResponse
                            {
                                IsValid = false,
                                ExternalSourceId = s.EmailMessage.Id.UniqueId,
                                ProtectedObjectGuid = string.Empty,
                                ProtectedObjectVersionGuid = string.Empty
                            },
                            s.MessageCalendarMethod,
                            null);
                    }).ToList();

                var detailsBackupMailFolder = originalVersionByGroup.
                                              Select(s => s.Item).
                                              ToList();

                // Grouping left one item per id, so the dictionary keys are distinct.
                var dictionaryToSend = detailsBackupMailFolder
                                        .ToDictionary(g => g.EmailMessage.Id.UniqueId, g => g);

                // Send message with serialized type FileDetail
                var response =
                    _selridorRestService.SendMetadataFilesAsync(
                                                dictionaryToSend.Values.Select(
                                                    file => new FileMetadataRequest(
                                                        externalSourceId: file.EmailMessage.Id.UniqueId,
                                                        name: file.EmailMessage.Id.UniqueId + ".eml",
                                                        parentGuid: container.Guid,
                                                        type: ProtectedObjectType.Message,
                                                        subType: null,
                                                        lastWriteDate:
                                                        new DateTimeOffset(file.EmailMessage.LastModifiedTime.ToUniversalTime())
                                                                    .ToUnixTimeMilliseconds(),
                                                        metadata: CreateMetadata(
                                                            file.EmailMessage,
                                                            file.AttachmentsInformation,
                                                            file.MessageCalendarMethod)))
                                                .ToList(),
                                                cancellationToken);

                // We have to preserve the assertion between files send to server and files from metadata response
                // Other issue of return metadata is we have to combine file and response in same type
                await foreach (FileMetadataResponse metadata in response)
                {
                    // Each streamed response is joined back to its request by external id. A
                    // response for an id that was not sent raises KeyNotFoundException, which the
                    // general catch turns into invalid metadata for the whole list.
                    var file = dictionaryToSend[metadata.ExternalSourceId];
                    result.Add(
                        new DetailsBackupMessage(
                            file.EmailMessage,
                            file.Action,
                            file.AttachmentsInformation,
                            file.Guid,
                            metadata,
                            file.MessageCalendarMethod,
                            null));
                }

                // Holds the duplicates first, then the server-answered messages in response order.
                return result;
            }
            catch (ServerException)
            {
                // Server errors propagate to the caller instead of becoming per-message failures.
                throw;
            }
            catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }
            catch (Exception ex)
            {
                // For null references, the whole input list is logged as structured data along
                // with the exception.
                if (ex is NullReferenceException)
                {
                    _featureHelper.Logger.ErrorWithSource(
                        ex,
                        "has thrown an exception for object: {@fileMetadata}",
                        nameof(ArchiveMailboxBackup),
                        nameof(SendMetadataFiles),
                        detailsBackupMessageList);
                }
                else
                {
                    _featureHelper.Logger.ErrorWithSource(
                        ex,
                        "has thrown an exception",
                        nameof(ArchiveMailboxBackup),
                        nameof(SendMetadataFiles));
                }

                // Results built before the failure are discarded. Every input message gets an
                // invalid response and a CannotCreateMetadataException recorded under its id, so
                // none is staged.
                return
                    detailsBackupMessageList.Select(
                            s =>
                            {
                                _featureHelper.ErrorHandler.SetError(
                                    s.EmailMessage.Id.UniqueId,
                                    new CannotCreateMetadataException(ex));

                                return new DetailsBackupMessage(
                                    s.EmailMessage,
                                    s.Action,
                                    null,
                                    s.Guid,
                                    new FileMetadataResponse
                                    {
                                        IsValid = false,
                                        ExternalSourceId = s.EmailMessage.Id.UniqueId,
                                        ProtectedObjectGuid = string.Empty,
                                        ProtectedObjectVersionGuid = string.Empty
                                    },
                                    s.MessageCalendarMethod,
                                    null);
                            })
                            .ToList();
            }
        }

        /// <summary>
        /// Stages one message. Messages without valid metadata return as not staged, with whatever
        /// guids the response held, so confirmation can still report them. Otherwise the raw bytes
        /// are fetched and saved under the metadata's guids, progress grows by the byte count, and
        /// the stage file name is returned. Out-of-space errors stop the run; size mismatches and
        /// other errors give a not-staged result.
        /// </summary>
        private async
        Task<StageBackupMessage>
                SaveFilesToFileSystemAsync(
                        DetailsBackupMessage detailsBackupMessage,
                        IUserCloudTask taskDetails,
                        Action<TimeSpan> onThrottling,
                        CancellationToken cancellationToken)
        {
            try
            {
                // Don't post data if fail to get metadata.
                if (detailsBackupMessage.MetadataResponse == null ||
                    !detailsBackupMessage.MetadataResponse.IsValid)
                {
                    _featureHelper.Logger.Verbose(
                        "Save to filesystem is failed for {message}",
                        detailsBackupMessage.EmailMessage.Id.UniqueId);
                    return new StageBackupMessage(
                                    detailsBackupMessage.EmailMessage,
                                    detailsBackupMessage.Action,
                                    false,
                                    detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                                    detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                                    null,
                                    size: 0);
                }

                _featureHelper.Logger.Verbose(
                                    "Start save to filesystem for "
                                    + "{message}",
                                    detailsBackupMessage.EmailMessage.Id.UniqueId);
                var emailBytes =
                    await _ewsProvider.GetMessageValueAsync(
                                       detailsBackupMessage.EmailMessage.Id.UniqueId,
                                       onThrottling,
                                       cancellationToken);

                // An empty body is written from Stream.Null, so a zero-length message is still
                // staged, with size 0.
                await using var stream = emailBytes.Length != 0 ?
                                            new MemoryStream(emailBytes)
                                            : Stream.Null;

                await _stageProvider.SaveAsync(
                                        stream,
                                        detailsBackupMessage.MetadataResponse,
                                        taskDetails.CancellationSource.Token);

                // Progress receives the stream length in bytes, which is 0 for Stream.Null.
                _featureHelper.SetProgress(
                                    taskDetails,
                                    stream.Length);

                _featureHelper.Logger.Verbose(
                                    "Finish save to filesystem for "
                                    + "{message}",
                                    detailsBackupMessage.EmailMessage.Id.UniqueId);
                // The stage file name comes from the protected object guid and version guid issued
                // by the metadata call.
                return new StageBackupMessage(
                                detailsBackupMessage.EmailMessage,
                                detailsBackupMessage.Action,
                                true,
                                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                                _stageProvider.GetStageFilename(detailsBackupMessage.MetadataResponse.ProtectedObjectGuid,
                                    detailsBackupMessage.MetadataResponse.ProtectedObjectVersionGuid),
                                size: emailBytes.Length);
            }
            catch (InvalidFileSizeException)
            {
                // A size mismatch is only logged; unlike the general catch, nothing is written to
                // the error handler.
                _featureHelper.Logger.
                    Error("Files size don't match. File details: "
                          + "Name={dataMessageId}.eml, Guid={Guid}, Id={dataMessageId}",
                          detailsBackupMessage.EmailMessage.Id.UniqueId,
                          detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                          detailsBackupMessage.EmailMessage.Id.UniqueId);
                return new StageBackupMessage(
                                detailsBackupMessage.EmailMessage,
                                detailsBackupMessage.Action,
                                false,
                                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                                null,
                                size: 0);
            }
            catch (DeviceOutOfSpaceException)
            {
                // Full storage affects every remaining message, so it ends the run instead of
                // failing items one by one.
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.Error(ex,
                    "{FeatureName} --- {MethodName} has thrown an exception",
                    nameof(ArchiveMailboxBackup),
                    nameof(SaveFilesToFileSystemAsync));
                _featureHelper.ErrorHandler.SetError(detailsBackupMessage.EmailMessage.Id.UniqueId, ex);

                return new StageBackupMessage(
                                detailsBackupMessage.EmailMessage,
                                detailsBackupMessage.Action,
                                false,
                                detailsBackupMessage.MetadataResponse?.ProtectedObjectGuid,
                                detailsBackupMessage.MetadataResponse?.ProtectedObjectVersionGuid,
                                null,
                                size: 0);
            }
        }

        /// <summary>
        /// Tells the server which staged versions to settle and decides each message's final
        /// status. Items with a version guid are confirmed together in one request; the rest are
        /// returned with their staging status. Example: versions A, B and C, where B failed staging
        /// and the server reports C as not found, gives A backed up and B and C failed. Any
        /// exception fails every item and records the error per id.
        /// </summary>
        private async Task<List<ResultBackupMessage>> SendConfirmationSavedFilesAsync(
                IReadOnlyCollection<StageBackupMessage> resultSavedMessagesList,
                CancellationToken cancellationToken)
        {
            try
            {
                // Only items with a non-null VersionGuid get the key true and go to server
                // confirmation. A backed-up item whose VersionGuid is null still gets Key = null, so
                // it falls into the unconfirmed group.
                var groupByTempGuid = resultSavedMessagesList
                                            .Select(savedMessage =>
                                                        !(String.IsNullOrEmpty(savedMessage.VersionGuid)) ||
                                                          savedMessage.BackedUp
                                                            ? new { Key = savedMessage.VersionGuid, Value = savedMessage } :
                                                              new { Key = (string)null, Value = savedMessage })
                                            .ToLookup(k => k?.Key != null);

                // Items without a temporary guid are returned without confirmation
                var resultBackupMessages =
                    groupByTempGuid[false].Select(item => new ResultBackupMessage(item.Value.EmailMessage,
                                                                                 item.Value.Action,
                                                                                 item.Value.BackedUp,
                                                                                 item.Value.Size,
                                                                                 tempGuid: item.Value.Guid))
                                        .ToList();

                // Prepare all sended items to send confirmation action
                var resultBackupDriveItemsToConfirmation =
                                        groupByTempGuid[true]
                                            .Select(s => s.Value)
                                            .ToList();

                // One request per item headed for confirmation, failed stages included.
                var confirmationSaveFilesRequest = resultBackupDriveItemsToConfirmation
                                                        .Select(
                                        c => c.ToConfirmationSaveFileRequest()).ToList();
                // The confirmation carries both successes and failures, so the server can settle
                // every version it issued; the ones it does not know come back.
                var notFound = await _selridorRestService
                    .SendConfirmationSavedFilesToFileSystemAsync(
                                    confirmationSaveFilesRequest,
                                    cancellationToken);

                // Create a response for data successfully uploaded
                var resultBackupMessagesToConfirm =
                    resultBackupDriveItemsToConfirmation
                        .Select(
                            s =>
                            {
                                _featureHelper.Logger.Verbose(
                                    "Finish send confirmation for {item}",
                                    s.EmailMessage.Id.UniqueId);
                                // Backed up only when staging succeeded and the server knew the
                                // version.
                                return new ResultBackupMessage(
                                                        s.EmailMessage,
                                                        s.Action,
                                                        s.BackedUp && !notFound.Contains(s.VersionGuid),
                                                        s.Size,
                                                        tempGuid: s.Guid);
                            }).ToList();

                // Return a list with all items we can manage
                return resultBackupMessages
                        .Concat(resultBackupMessagesToConfirm)
                        .ToList();
            }
            catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.ErrorWithSource(
                                    ex,
                                    "has thrown an exception",
                                    nameof(ArchiveMailboxBackup),
                                    nameof(SendConfirmationSavedFilesAsync));

                // Returns all results with false
                return resultSavedMessagesList
                    .Select(s =>
                    {
                        _featureHelper.ErrorHandler.SetError(s.EmailMessage.Id.UniqueId, ex);
                        return new ResultBackupMessage(
                                        s.EmailMessage,
                                        s.Action,
                                        false,
                                        s.Size,
                                        tempGuid: s.Guid);
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Builds the metadata sent for one message: sent and received times converted to UTC and
        /// then to Unix milliseconds, the sender address or null, the recipient lists, the subject,
        /// and the calendar method or an empty string. Attachment names and sizes are included,
        /// with each size cast to int.
        /// </summary>
        private EmailMetadata
            CreateMetadata(
                EmailMessage message,
                List<AttachmentInformation> attachments,
                string messageCalendarMethod)
        {
            return new EmailMetadata
            {
                Date = new DateTimeOffset(message.DateTimeSent.ToUniversalTime())
                            .ToUnixTimeMilliseconds(),
                ReceiveSentDateTime = new DateTimeOffset(message.DateTimeReceived.ToUniversalTime())
                            .ToUnixTimeMilliseconds(),
                From = message.From?.Address,
                To = message.ToRecipients,
                Cc = message.CcRecipients,
                Bcc = message.BccRecipients,
                Subject = message.Subject,
                Calendar = new EmailMetadata.EmailCalendar
                {
                    Method = messageCalendarMethod ?? string.Empty
                },
                Attachments = attachments.Select(
                    s => new EmailMetadata.EmailAttachment
                    {
                        Name = s.Name,
                        Size = (int)s.Size
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Returns the archive root container under the task's office365 feature container,
        /// creating it when missing. An existing child named featureName is returned, with a
        /// default path of /office365 when the server sent none. Otherwise a container is created
        /// with the provider's archive root id as external source id. Failure to create it ends the
        /// run.
        /// </summary>
        private async
        Task<ProtectedObjectDetails>
                RestoreContainerAsync(
                    IUserCloudTask task,
                    string featureName)
        {
            ProtectedObjectDetails response = null;

            // The office365 container under the user root is the task's feature container, which
            // the server gives. Without it no archive container can exist.
            ProtectedObjectDetails cloud = new ProtectedObjectDetails
            {
                Guid = task.FeatureContainerGuid ?? throw new InvalidOperationException("Missing feature container of the task"),
                Name = "office365",
                ExternalSourceId = null,
                LastVersion = null,
                ParentGuid = null,
                Path = string.Empty
            };

            // Only container children are listed, and the first one with exactly this name is
            // used.
            response = await _selridorRestService.GetProtectedObjectsChildrenAsync(cloud.Guid, null, FilterObjects.Containers, task.CancellationSource.Token)
                                             .FirstOrDefaultAsync(po => po.Name == featureName);

            if (response != null)
            {
                // cloud.Path is empty, so the default path becomes /office365.
                response.Path ??= $"{cloud.Path}/{cloud.Name}";
                return response;
            }

            // The archive root's id becomes the new container's external source id, so folders
            // whose parent id equals it can find it in GetParentFolder.
            var archiveRootId = await _ewsProvider.GetArchiveRootIdAsync();

            response = await CreateContainer(task, cloud, featureName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), archiveRootId);

            if (response == null)
            {
                _featureHelper.Logger.Fatal(
                    "{FileType} '{featureName}', path '{Path}', action '{Office365ChangeType}' "
                    + "status failed", ProtectedObjectType.Archive, featureName, cloud.Path,
                    Office365ChangeType.Add);
                throw new InvalidOperationException($"Could not create '{featureName}' " +
                                          $"{ProtectedObjectType.Archive}");
            }

            return response;
        }

        /// <summary>
        /// Yields the archive root first, then the containers the feature helper lists under it for
        /// the given type. Any repeat of the root is skipped so it appears once. Deleted entries
        /// are not filtered here; ExecuteTaskAsync drops them.
        /// </summary>
        private async
        IAsyncEnumerable<ProtectedObjectDetails>
                GetSynchronizedContainersAsync(
                    IUserCloudTask task,
                    ProtectedObjectDetails parent,
                    ProtectedObjectType fileType)
        {
            yield return parent; // return ancestor as can be deleted as has changes in sub children

            // Select only those containers created by service which is mark to be able to backup with service
            // Avoiding unexpected containers
            var containers = _featureHelper.GetSynchronizedContainersAsync(parent, fileType, token: task.CancellationSource.Token)
                                             .Where(container => container.Guid != parent.Guid);

            await foreach (var container in containers)
            {
                yield return container;
            }
        }

        /// <summary>
        /// Creates an Archive-typed container through the feature helper. additionalData, when
        /// given, is sent as a JSON string. Returns whatever the helper returns; callers treat null
        /// as failure.
        /// </summary>
        private async
        Task<ProtectedObjectDetails>
            CreateContainer(
                IUserCloudTask task,
                ProtectedObjectDetails parent,
                string name,
                long lastWriteTime,
                string externalSourceId = null,
                Dictionary<string, object> additionalData = null)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            return await _featureHelper.CreateContainer(task, parent, name, lastWriteTime, ProtectedObjectType.Archive,
                externalSourceId, additionalData == null ? null : JsonConvert.SerializeObject(additionalData));
        }

        // Check preconditions cases before execute this. E.g parent or new structure can be deleted
        // We use recursive iteration. If crash, we cancel the folder creation changes.
        // We check when user has deleted a drive
        private async Task<bool> RemoveContainerAsync(IUserCloudTask task, ProtectedObjectDetails container, CancellationToken cancellationToken = default)
        {
            // Control when process has been removed during process
            // and only can been removed again when we check it was removed.
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            // Stops before the server call if the task was cancelled. The delete itself uses the
            // separate token parameter, which defaults to none.
            task.CancellationSource.Token.ThrowIfCancellationRequested();

            // Returns the server's success flag. MoveOrRenameContainerAsync uses it to decide
            // whether to mark containers deleted and recreate them.
            return await _selridorRestService.DeleteContainerAsTaskAsync(container.Guid, cancellationToken);
        }

        /// <summary>
        /// Patches a container with only the fields given: Deleted when isRemoved has a value, and
        /// ExternalSourceId when it is non-blank. Returns (true, updated container) when the helper
        /// returned one, else (false, null).
        /// </summary>
        private async
        Task<(bool Result,
         ProtectedObjectDetails Container)> UpdateContainer(
             IUserCloudTask task,
             string containerGuid,
             bool? isRemoved,
             string externalSourceId,
             string path = null)
        {
            // Control when process has been removed during process
            // and only can been removed again when we check it was removed.
            if (containerGuid == null)
            {
                throw new ArgumentNullException(nameof(containerGuid));
            }

            var protectedObjectRequest = new ProtectedObjectsPatchRequest();

            if (isRemoved != null)
            {
                protectedObjectRequest.Deleted = isRemoved!.Value;
            }

            if (!string.IsNullOrWhiteSpace(externalSourceId))
            {
                protectedObjectRequest.ExternalSourceId = externalSourceId;
            }

            var response = await _featureHelper
                .UpdateContainerAsync(task, containerGuid, protectedObjectRequest, path);

            return response != null ? (true, response) : (false, null);
        }

        /// <summary>
        /// Key for an archive root's folder-tree token: the prefix followed by the external id, the
        /// format LoadSynchronizationStates rebuilds.
        /// </summary>
        private string GlobalSynchronizationStateKey(string externalSourceId)
                        => OptionalPropertiesNames.GlobalSynchronizationToken + externalSourceId;

        /// <summary>
        /// Key for one folder's message token, built the same way with the local prefix.
        /// </summary>
        private string LocalSynchronizationStateKey(string externalSourceId)
            => OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId;

        /// <summary>
        /// Returns the stored token for the key, or a new token when the key is absent. When a
        /// last-version container is passed, the stored value is ignored and a new token is
        /// returned, so that folder's messages are read from the start.
        /// </summary>
        private SynchronizationToken GetSynchronizationState(
            IReadOnlyDictionary<string, SynchronizationToken> dictSynchronizationStates,
            string externalSourceId,
            ProtectedObjectDetails resultBackupMailFolder = null)
        {
            // resultBackupMailFolder is optional property and contains last version if exists
            // Last version has an extra param that says whether is fully backup or not.
            // Value is same as GlobalSynchronizationStateKey(containerGuid)
            SynchronizationToken synchronizationState = new SynchronizationToken();

            if (resultBackupMailFolder != null)
            {
                // We don't want to continue when folder cannot get backup value
                return synchronizationState;
            }

            if (dictSynchronizationStates.ContainsKey(externalSourceId))
            {
                synchronizationState = dictSynchronizationStates[externalSourceId];
            }

            return synchronizationState;
        }

        /// <summary>
        /// Builds the token map from the task's optional properties. Each value is parsed into a
        /// token, and unset ones are logged as errors and dropped. The prefix is stripped to get a
        /// container external id, and the entry is kept only when a live container has that id,
        /// under the key rebuilt with the same prefix. Example: LocalSynchronizationToken + F with
        /// a set value is kept when a container F exists and dropped when it does not.
        /// </summary>
        private IReadOnlyDictionary<string, SynchronizationToken>
                LoadSynchronizationStates(
                    IUserCloudTask task,
                    IReadOnlyCollection<ProtectedObjectDetails> containers)
        {
            _featureHelper.Logger.Verbose(
                "Optional properties from task: {OptionalProperties}",
                task.OptionalProperties);

            // Filter optional properties to get the synchronization states
            var dictSynchronizationStates =
                    task.OptionalProperties
                        .Select(optionalProperty =>
                        {
                            var (currentSynchronizationState, value) = optionalProperty;

                            var ews = new SynchronizationToken(task.OptionalProperties[
                                                               currentSynchronizationState]);

                            var isLocalSync = currentSynchronizationState.StartsWith(
                                                            OptionalPropertiesNames
                                                                .LocalSynchronizationToken);
                            if (ews.IsSet)
                            {
                                // Removing prefix to get mapped dictionary with real items
                                string containerId = isLocalSync ?
                                                currentSynchronizationState.Replace(
                                                                OptionalPropertiesNames
                                                                    .LocalSynchronizationToken,
                                                                string.Empty)
                                                 : currentSynchronizationState.Replace(
                                                                OptionalPropertiesNames
                                                                    .GlobalSynchronizationToken,
                                                                string.Empty);

                                if (containers.Any(c => c.ExternalSourceId == containerId))
                                {
                                    return !isLocalSync ?
                                            (OptionalPropertiesNames.GlobalSynchronizationToken +
                                                containerId, ews) :
                                            (OptionalPropertiesNames.LocalSynchronizationToken +
                                                containerId, ews);
                                }
                            }
                            else
                            {
                                _featureHelper.Logger.Error(
                                                "Could not load {CurrentSynchronizationState}. "
                                                + "Last value is {LastCurrentSynchronizationState}",
                                                isLocalSync ?
                                                OptionalPropertiesNames
                                                    .LocalSynchronizationToken :
                                                OptionalPropertiesNames
                                                    .GlobalSynchronizationToken,
                                                value);
                            }

                            // default makes Item1 null, and the Where below filters those out.
                            return default;
                        })
                        .Where(x => x.Item1 != null)
                        .ToDictionary(kvp => kvp.Item1, kvp => kvp.Item2);

            _featureHelper.Logger.Verbose(
                "Synchronization states from task: {@DictSynchronizationStates}",
                dictSynchronizationStates);

            return dictSynchronizationStates;
        }

        // We should add this code to write always the synchronization states
        private async Task SendSynchronizationTokensAsync(
                    IReadOnlyDictionary<string, SynchronizationToken> synchronizationStates,
                    IUserCloudTask task)
        {
            _featureHelper.Logger.Verbose(
                                "Sending synchronization states {DictSynchronizationStates}",
                                synchronizationStates);

            // Sends every collected token as a string in one PATCH of the task's optional
            // properties, even when the map is empty. A false result is only logged, so it does
            // not fail the run.
            if (await _selridorRestService
                            .SendOptionalPropertiesAsync(
                                            task.Guid,
                                            synchronizationStates
                                                .ToDictionary(kvp => kvp.Key,
                                                              kvp => kvp.Value.ToString()),
                                            HttpMethod.Patch,
                                            task.CancellationSource.Token))
            {
                _featureHelper.Logger
                              .Verbose("Agent has sent {Count} synchronization states",
                                       synchronizationStates.Count);
            }
            else
            {
                _featureHelper.Logger
                              .Error("Agent has not sent {Count} synchronization states",
                                     synchronizationStates.Count);
            }
        }

        /// <summary>
        /// Returns every descendant of root, found by path: direct children have Path equal to
        /// root.Path/root.Name, and deeper ones start with that plus a slash. The trailing slash
        /// keeps a sibling such as Inbox2 out when root is Inbox. Results are sorted by slash
        /// count, then name, so parents come before children. Example: root at /office365/archive
        /// named A yields /office365/archive/A entries before /office365/archive/A/B ones. Deleted
        /// entries are included.
        /// </summary>
        private
        IReadOnlyCollection<KeyValuePair<string, ProtectedObjectDetails>>
                GetChildrenByPath(
                    IReadOnlyDictionary<string, ProtectedObjectDetails> targetContainers,
                    ProtectedObjectDetails root)
        {
            // Order by depth
            return targetContainers
                        .Where(item => item.Value.Path == root.Path + "/" + root.Name ||
                                       item.Value.Path.StartsWith(root.Path + "/" + root.Name + "/"))
                        .OrderBy(item => item.Value.Path.Count(c => c == "/"[0]))
                        .ThenBy(item => item.Value.Name)
                        .ToList();
        }

        /// <summary>
        /// Moves or renames a container by removing it on the server and recreating it, with its
        /// descendants, under new guids. The old root and descendants are marked deleted locally
        /// once the server removal succeeds. The root is recreated under the new or old parent with
        /// the new or old name and its original external id. Descendants follow parents-first with
        /// their own names and ids. Returns success and the new containers; errors other than
        /// interrupting ones give false.
        /// </summary>
        private
        async Task<(bool Result, IReadOnlyCollection<ProtectedObjectDetails> Response)>
                MoveOrRenameContainerAsync(
                    IUserCloudTask taskDetails,
                    IReadOnlyDictionary<string, ProtectedObjectDetails> targetContainers,
                    string containerGuid,
                    Office365ChangeType action,
                    ProtectedObjectDetails newParent = null,
                    string newName = null)
        {
            // We only take the containers which are not removed
            // !Important: If the user force to move a folder which has been deleted, the actions
            // retrieved from online are Delete and Add again. It happens because does not exist actions
            // as re-Add a folder.
            if (containerGuid == null)
            {
                throw new ArgumentNullException(nameof(containerGuid));
            }

            ConcurrentDictionary<string, ProtectedObjectDetails> newTargetContainers = new ConcurrentDictionary<string, ProtectedObjectDetails>();

            bool res;

            try
            {
                // Throws KeyNotFoundException when the guid is not in the map, which the catch
                // turns into a false result.
                ProtectedObjectDetails root = targetContainers[containerGuid];

                // Descendants are collected before anything changes, ordered parents first,
                // because recreation below walks this list.
                var children = GetChildrenByPath(targetContainers, root);

                if (await RemoveContainerAsync(taskDetails, root))
                {
                    // It's not necessary to recreate again with remove
                    root.Deleted = true;

                    foreach (var child in children)
                    {
                        child.Value.Deleted = true;
                    }

                    // Without a new parent the container stays under its old parent, looked up by
                    // the old parent guid.
                    newParent ??= targetContainers[root.ParentGuid];
                    newName ??= root.Name;

                    // Fix to work over parents from graph and root only working with subordinates
                    var resultCreatedFolder = await CreateContainer(
                        taskDetails,
                        newParent,
                        newName,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        externalSourceId: root.ExternalSourceId);

                    if (resultCreatedFolder == null)
                    {
                        res = false;
                    }
                    else
                    {
                        // Keyed by the old guid, so each descendant can find its new parent
                        // through its old ParentGuid. The parents-first order puts that entry in
                        // place before the descendant is reached.
                        newTargetContainers.TryAdd(root.Guid, resultCreatedFolder);

                        foreach (var (_, value) in children)
                        {
                            // Descendants keep their names and external ids; only their position
                            // under the recreated root changes.
                            var result = await CreateContainer(
                                            taskDetails,
                                            newTargetContainers[value.ParentGuid],
                                            value.Name,
                                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                            externalSourceId: value.ExternalSourceId);

                            // A failed child ends the loop. Later descendants are not recreated,
                            // and the method still returns true with the containers made so far.
                            if (result == null)
                            {
                                break;
                            }

                            newTargetContainers.TryAdd(value.Guid, result);
                        }

                        res = true;
                    }
                }
                else
                {
                    res = false;
                }
            }
            catch (Exception e) when (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }
            catch (Exception ex)
            {
                _featureHelper.Logger.ErrorWithSource(
                    ex,
                           "{FeatureName} --- {MethodName} has thrown an exception",
                           nameof(ArchiveMailboxBackup),
                           nameof(MoveOrRenameContainerAsync));
                res = false;
            }

            // Holds only newly created containers. It is empty when the server removal or the root
            // creation failed.
            return (res, newTargetContainers.Values.ToList());
        }

        /// <summary>
        /// Reads all unprotected objects of type EmailMessage and parses each metadata JSON into an
        /// UnprotectedObject, dropping entries without an item. The rest are ordered by
        /// UnprotectedAt and keyed by the message id string. The result feeds progress and the
        /// retry input of every container.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, EmailMessage>>
                LoadUnprotectedObjectsAsync()
        {
            // Load protected objects by report. Return protected item but not in the system available
            var unprotected = (await
                                _selridorRestService
                                .GetAllUnprotectedObjectsAsync(new[] { nameof(EmailMessage) })
                                .Select(uo =>
                                {
                                    var emailMessage = JsonConvert
                                                        .DeserializeObject<UnprotectedObject>(
                                                                uo.Metadata);
                                    // Entries whose metadata parses to null or has no item become
                                    // null and are removed by the following Where.
                                    return emailMessage?.Item != null ? emailMessage : null;
                                })
                                .Where(i => i != null)
                                .OrderBy(tuple => tuple?.UnprotectedAt)
                                .ToListAsync())
                             .ToDictionary(kvp => kvp?.Item.Id.ToString(), kvp => kvp?.Item);

            if (unprotected.Any())
            {
                _featureHelper.Logger.Information(
                    "The JalveBex has {Count} to backup from last backup archives mailbox",
                    unprotected.Count);
            }

            return unprotected;
        }

        /// <summary>
        /// Splits results by BackedUp. Every failure is returned, keyed by message unique id.
        /// Successes are kept only when their id is a key of unprotectedObjects, since only those
        /// have an entry to delete from the server list. Example: ok(A), ok(B) and fail(C) with A
        /// on the list give protected {A} and unprotected {C}.
        /// </summary>
        private
        (Dictionary<string, EmailMessage> UnprotectedItems,
         Dictionary<string, EmailMessage> ProtectedItems) PartitionMessagesByStatus(
                                                                ICollection<ResultBackupMessage> backupDriveItemsList,
                                                                IReadOnlyDictionary<string, EmailMessage> unprotectedObjects)
        {
            var groupByProtectionState = backupDriveItemsList.ToLookup(i => i.BackedUp);

            var protectedItems =
                groupByProtectionState[true].Where(c => unprotectedObjects.TryGetValue(
                                                            c.EmailMessage.Id.UniqueId,
                                                            out _)).ToDictionary(
                                                                            kvp => kvp.EmailMessage.Id.UniqueId,
                                                                            value => value.EmailMessage);

            var unprotectedItems = groupByProtectionState[false].ToDictionary(
                                                                    kvp => kvp.EmailMessage.Id.UniqueId,
                                                                    value => value.EmailMessage);

            return (unprotectedItems, protectedItems);
        }

        /// <summary>
        /// Failures left after the retries are written as unprotected objects, and items that were
        /// on the list and now succeeded are removed from it. Each call is skipped when its set is
        /// empty.
        /// </summary>
        private async Task SendUnprotectedMessagesAsync(
                                        IUserCloudTask taskDetails,
                                        IReadOnlyDictionary<string, EmailMessage> unprotectedItems,
                                        IReadOnlyDictionary<string, EmailMessage> protectedItems)
        {
            if (unprotectedItems.Any())
            {
                // Send unprotected objects to service
                await SendUnprotectedObjects(taskDetails, unprotectedItems);
            }

            // Delete if a backup was successful and it was sent to be managed as an unprotected item
            if (protectedItems.Any())
            {
                await DeleteUnprotectedObjectsAsync(taskDetails, protectedItems);
            }
        }

        private Task<bool> SendUnprotectedObjects(
                                IUserCloudTask task,
                                IReadOnlyDictionary<string, EmailMessage> unprotectedItems)
        {
            // Each entry stores the whole message and the current time in Unix milliseconds as
            // JSON metadata, the shape LoadUnprotectedObjectsAsync reads back and orders by.
            var request = unprotectedItems.Select(ui => new UnprotectedObjectRequest
            {
                ExternalSourceId = ui.Key,
                Metadata = JsonConvert.SerializeObject(new UnprotectedObject
                {
                    Item = ui.Value,
                    UnprotectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }),
                Type = nameof(EmailMessage)
            });

            return _selridorRestService.SendUnprotectedObjectsAsync(request.ToList(), task.CancellationSource.Token);
        }

        private Task<bool> DeleteUnprotectedObjectsAsync(
                                IUserCloudTask task,
                                IReadOnlyDictionary<string, EmailMessage> protectedItems)
        {
            // Only the external ids are sent to remove entries from the server's unprotected list.
            var request = protectedItems.Select(ui => new UnprotectedObjectRequest
            {
                ExternalSourceId = ui.Key
            });

            return _selridorRestService.DeleteUnprotectedObjectAsync(request.ToList(), task.CancellationSource.Token);
        }
    }
}
