/*
 * Runs one Office 365 backup task for a single source account, generic over a container type and
 * an item type, using the counters, token map and error handler it shares with FeatureBase.
 * ExecuteTaskAsync reads the staging path and options, loads the items the server still lists as
 * unprotected, makes sure the cloud and feature folders exist, lists all protected containers
 * beneath them and restores their synchronization tokens from the task's optional properties. It
 * then syncs the container structure through an overridable method chosen by container type name,
 * backs containers up one at a time in an Akka stream, and sends tokens back to the server
 * depending on the item and container counters. The unprotected-item map is kept in step with the
 * server each time a batch is reported or removed. StorageFlow and SendConfirmationSavedFiles are
 * stream stages for derived classes: the first uploads staged files to storage, the second
 * confirms those uploads with the server.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.Supervision;
using JalveBex.Core.DTO;
using JalveBex.Core.Enums;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Office365.Services;
using Microsoft.Graph;
using MediatR;
using Newtonsoft.Json;
using Polly;
using Serilog;
using AsyncEnumerable = System.Linq.AsyncEnumerable;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Services;
using Enums_RequestParameterNames = JalveBex.Core.Enums.RequestParameterNames;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    /// Derived classes supply the container and item types, the per-container incremental backup,
    /// the filtering of unprotected items and the structure sync override that matches their
    /// container type name; this base class drives the task and the token bookkeeping.
    /// </summary>
    public abstract class BackupFeatureBase<TCloudContainer, TCloudItem> : FeatureBase
        where TCloudContainer : Entity
        where TCloudItem : Entity
    {
        /// <summary>
        /// Key in an item's AdditionalData holding the time it became unprotected;
        /// SendUnprotectedObjects casts that entry to long, so items reported as unprotected must
        /// carry it as a boxed long or serialization throws.
        /// </summary>
        internal static string UnprotectedAtKey = "UnprotectedAt";

        /// <summary>
        /// Source of change detection (HasChangesAsync and the SynchronizationToken it leaves
        /// behind) and of the parent root id used when the feature folder has to be created.
        /// </summary>
        private readonly IProviderBase<TCloudContainer> _providerBase;
        /// <summary>
        /// The unprotected-object, token and root-directory calls in this class go through this
        /// field.
        /// </summary>
        private readonly IPublicSelridorRestService _selridorRestService;
        /// <summary>
        /// Account whose data is backed up; its Mail is passed to the provider as "userMail" and
        /// its Id to change detection.
        /// </summary>
        private readonly User _sourceAccount;

        /// <summary>
        /// Only stores dependencies; the staging path, options, unprotected maps and tokens are set
        /// later in ExecuteTaskAsync, so they are not ready until that method runs.
        /// </summary>
        public BackupFeatureBase(ILogger logger, IPublicSelridorRestService selridorRestService
            , WellKnownDriveName driveName
            , IProviderBase<TCloudContainer> providerBase
            , IMediator mediator
            , User sourceAccount
            , IStageProvider stageProvider
            , IStorageProvider storageProvider
            , ErrorHandler errorHandler
            , Configuration configuration
            , TransferTimeHandler transferTimeHandler)
            : base(logger, selridorRestService, mediator, errorHandler, configuration, transferTimeHandler)
        {
            _selridorRestService = selridorRestService;
            _providerBase = providerBase;
            _sourceAccount = sourceAccount;

            StageProvider = stageProvider;
            StorageProvider = storageProvider;

            // The Lazy is built from the value itself, so Value returns driveName without deferred
            // work.
            DriveName = new Lazy<WellKnownDriveName>(driveName);

        }

        /// <summary>
        /// Returns the items the server still lists as unprotected that should be backed up; called
        /// with no container for the DriveItem structure sync and once per container in
        /// BackupContainersAsync. The caller later reports the returned dictionary to the server
        /// and removes its keys from UnprotectedItems.
        /// </summary>
        public abstract ConcurrentDictionary<string, TCloudItem> FilterUnprotectedItemsToBackup(OfficeTaskDetails task, User sourceAccount, ProtectedObjectDetails container = null);

        /// <summary>
        /// Backs up one container starting from its local token. After it returns, the caller
        /// reports unprotectedItems to the server as unprotected and removes protectedItems' keys
        /// from the server list, so both dictionaries must use keys matching UnprotectedItems.
        /// </summary>
        internal abstract Task BackupIncrementalChangesAsync(OfficeTaskDetails task, ProtectedObjectDetails container, SynchronizationToken localToken, User sourceAccount
            , ConcurrentDictionary<string, TCloudItem> unprotectedItems, ConcurrentDictionary<string, TCloudItem> protectedItems);

        #region Fields

        /// <summary>
        /// Name of the top-level folder under the user's root directory; RestoreContainerAsync
        /// looks it up by this name and creates it when missing.
        /// </summary>
        internal override Lazy<string> CloudName => new Lazy<string>("office365");

        internal Lazy<WellKnownDriveName> DriveName { get; set; }

        /// <summary>
        /// Null until LoadForceFullBackupOrSetDefaultValue runs at the start of ExecuteTaskAsync;
        /// when true, all loaded synchronization tokens are cleared so structure sync and every
        /// container start from empty tokens.
        /// </summary>
        internal Lazy<bool> ForceFullBackup { get; set; }

        internal override Lazy<Version> ServerCompabilityVersion => new Lazy<Version>(new Version(3, 18));

        /// <summary>
        /// Filled by LoadUnprotectedObjectsAsync from server metadata, keyed by container Id;
        /// cleared on dispose.
        /// </summary>
        internal ConcurrentDictionary<string, TCloudContainer> UnprotectedContainers { get; set; }

        /// <summary>
        /// Items the server currently lists as unprotected, keyed by item Id. Entries are removed
        /// once they have been reported again or deleted from the server list, and while any remain
        /// every container is treated as changed in BackupContainersAsync.
        /// </summary>
        internal ConcurrentDictionary<string, TCloudItem> UnprotectedItems { get; set; }

        protected IStageProvider StageProvider { get; }

        protected IStorageProvider StorageProvider { get; }

        /// <summary>
        /// Read from the task's STAGING_PATH property; ExecuteTaskAsync throws before doing any
        /// work if it is absent.
        /// </summary>
        protected string StagePath { get; set; }

        /// <summary>
        /// Set from the BACKUP_DELETED_ITEMS_FOLDER property when present, otherwise left false.
        /// </summary>
        protected bool BackupDeletedItemsFolder { get; set; }
        #endregion

        internal bool SaveFileToFileSystem => Configuration.SaveFileToFileSystem;

        /// <summary>
        /// Same key string that GetGlobalSynchronizationTokenOrEmpty and LoadSynchronizationTokens
        /// use directly, so lookups and sends agree.
        /// </summary>
        private static string GlobalSynchronizationTokenKey => OptionalPropertiesNames.GlobalSynchronizationToken;

        /// <summary>
        /// True when items were seen and at least one succeeded or was skipped, or when containers
        /// were seen and at least one succeeded. Example: 10 items, 0 successes, 2 skipped gives
        /// true; 0 items, 3 containers, 0 container successes gives false.
        /// </summary>
        private bool ShouldSendGlobalSynchronizationToken => (_totalItemsCount.Current > 0 && (_successItemsCount.Current > 0 || _totalSkippedItemsCount.Current > 0)) ||
        (_totalContainersCount.Current > 0 && _successContainersCount.Current > 0);


        /// <summary>
        /// Clears the unprotected maps, tolerating a task that failed before they were loaded;
        /// nothing else is released here and the returned ValueTask is already complete.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            UnprotectedContainers?.Clear();
            UnprotectedItems?.Clear();

            return default;
        }

        /// <summary>
        /// Validation and property parsing happen before the try block, so a missing staging path
        /// or an unparsable flag escapes this method instead of reaching TaskStateHandler.
        /// </summary>
        public override async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService service, Configuration configuration)
        {
            // Sets the Akka logger startup timeout in the HOCON configuration to 60s before
            // BackupContainersAsync creates an ActorSystem from it; the value is changed in place.
            if (ActorConfiguration.HasPath("akka.logger-startup-timeout"))
            {
                ActorConfiguration.GetValue("akka.logger-startup-timeout").Values[0] = new Akka.Configuration.Hocon.HoconLiteral() { Value = "60s" };
            }


            task.ThrowIfNull(nameof(task));
            service.ThrowIfNull(nameof(service));

            // SingleOrDefault yields a default pair when the key is missing, whose null Value
            // makes the coalesce throw; a null AdditionalProperties takes the same path.
            StagePath = task.AdditionalProperties?.SingleOrDefault(w => w.Key == AdditionalProperties.STAGING_PATH).Value as string
                ?? throw new ArgumentNullException("STAGING_PATH", "Parameter is not set for task");

            // bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace,
            // so any other text throws here.
            if (task.AdditionalProperties.TryGetValue(AdditionalProperties.BACKUP_DELETED_ITEMS_FOLDER, out var flag))
            {
                var flagString = flag as string;
                BackupDeletedItemsFolder = bool.Parse(flagString);
            }

            var taskDetails = new OfficeTaskDetails(task, configuration);

            try
            {
                // Must run before the token handling below, which reads ForceFullBackup.Value.
                LoadCustomParameterKeyRequests(taskDetails);

                // Loads both unprotected maps; they must exist before structure sync and container
                // backup remove entries from them.
                if (await LoadUnprotectedObjectsAsync(taskDetails))
                {
                    Logger.Information("The JalveBex has found {UnprotectedItemsCount} {ItemTypeValue} to backup from last backup", UnprotectedItems.Count, ItemType.Value);
                }

                // Finds or creates the cloud folder and the feature folder inside it, returning
                // the feature folder as the root of this backup.
                var rootContainer = await RestoreContainerAsync(taskDetails, _sourceAccount);

                // A root marked deleted on the server is passed to UpdateContainerAsync with its
                // Guid and external id, and the returned object replaces it before its children
                // are listed.
                if (rootContainer.Deleted)
                {
                    rootContainer = await UpdateContainerAsync(taskDetails, rootContainer.Guid, false, rootContainer.ExternalSourceId);
                }

                // Materialised into a read-only list because token loading and structure sync both
                // need the full set; the root itself is the first entry.
                var cloudSynchronizedContainers = new ReadOnlyCollection<ProtectedObjectDetails>(
                    await GetSynchronizedContainersAsync(taskDetails, service, rootContainer).ToListAsync());

                // Only tokens for containers present in this list are loaded, so saved tokens of
                // containers no longer on the server are left out.
                LoadSynchronizationTokens(taskDetails, cloudSynchronizedContainers);

                // Clearing after loading empties both global and local tokens at once.
                if (ForceFullBackup.Value)
                {
                    SynchonizationTokens.Clear();
                }

                // The global token drives the container structure sync; local tokens, keyed by
                // container external id, drive each container's item backup.
                var globalToken = GetGlobalSynchronizationTokenOrEmpty();

                // Filled only by the DriveItem branch of SynchronizeContainersStructure through
                // the ref parameters; other container types leave them empty.
                var unprotectedItems = new ConcurrentDictionary<string, TCloudItem>();
                var protectedItems = new ConcurrentDictionary<string, TCloudItem>();
                var synchronizedContainers = new List<ProtectedObjectDetails>();

                try
                {
                    // The sequence chosen inside is enumerated here by ToList, so the structure
                    // sync actually runs now and inside this try; containers marked deleted are
                    // dropped from the backup list.
                    synchronizedContainers = SynchronizeContainersStructure(taskDetails, cloudSynchronizedContainers, _sourceAccount, globalToken, ref unprotectedItems, ref protectedItems)
                        .Where(sc => sc.Deleted == false)
                        .ToList();
                }
                finally
                {
                    // Runs even if structure sync throws, so progress counted before the failure
                    // still reaches the server; the exception then continues to the outer catch
                    // blocks.
                    if (ShouldSendGlobalSynchronizationToken)
                    {
                        await SendSynchronizationTokenAsync(taskDetails, GlobalSynchronizationTokenKey);

                        TCloudItem item;

                        // Items reported as unprotected are removed from UnprotectedItems so later
                        // change checks and filters no longer see them.
                        if (unprotectedItems.Any())
                        {
                            await SendUnprotectedObjects(taskDetails, unprotectedItems);

                            foreach (var ui in unprotectedItems.Keys)
                            {
                                UnprotectedItems.TryRemove(ui, out item);
                            }

                            unprotectedItems.Clear();
                        }

                        // Keys in protectedItems are removed from the server's unprotected list
                        // and then from the local map.
                        if (protectedItems.Any())
                        {
                            await DeleteUnprotectedObjects(taskDetails, protectedItems);

                            foreach (var ui in protectedItems.Keys)
                            {
                                UnprotectedItems.TryRemove(ui, out item);
                            }

                            protectedItems.Clear();
                        }

                    }
                }



                // Null entries are filtered out before the stream; the result is false if any
                // container's backup did not complete.
                var backupContainersSuccess = await BackupContainersAsync(taskDetails, synchronizedContainers.FindAll(c => c != null), _sourceAccount);

                // The mailbox feature always sends the whole token map, and
                // SendSynchronizationTokensAsync uses PUT for it instead of PATCH.
                if (ShouldSendGlobalSynchronizationToken||FeatureName.Value== "mailbox")
                {
                    await SendSynchronizationTokensAsync(taskDetails);
                }

                // Waits five seconds before the final status is set.
                await Task.Delay(5 * 1000);

                // SetTaskStatusAndProgress takes whether any error occurred, the inverse of the
                // containers' success.
                SetTaskStatusAndProgress(taskDetails, anyErrorOccurred: !backupContainersSuccess);
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation passes through untouched, so the caller sees it rather than
                // TaskStateHandler.
                throw;
            }
            catch (AggregateException ex) when (ex.InnerException is SelridorTaskCanceledException)
            {
                // An aggregate whose inner exception is a cancellation becomes a
                // SelridorTaskCanceledException wrapping the aggregate.
                throw new SelridorTaskCanceledException(ex);
            }
            catch (Exception ex) when (ex is AggregateException exception)
            {
                // Only the first inner exception is inspected; a ServerException there is reported
                // as a wrong-state error built from the task's current state on the server.
                if (exception.InnerExceptions?[0] is ServerException serverException)
                {

                    Logger.Error(ex, $"has thrown an exception", nameof(BackupFeatureBase<TCloudContainer, TCloudItem>), nameof(ExecuteTaskAsync));

                    TaskStateHandler.HandleError(
                        new ServerWrongStateException(
                            service.GetTaskState(task.Guid).Type,
                            serverException)
                            , task.State);
                }
                else
                {
                    // Any other aggregate is logged as fatal and handed to TaskStateHandler with
                    // the task's state.
                    Logger.FatalWithSource(ex, $"has thrown an exception", nameof(BackupFeatureBase<TCloudContainer, TCloudItem>), nameof(ExecuteTaskAsync));

                    TaskStateHandler.HandleError(ex, task.State);
                }
            }
            catch (Exception ex)
            {
                Logger.FatalWithSource(ex, $"has thrown an exception", nameof(BackupFeatureBase<TCloudContainer, TCloudItem>), nameof(ExecuteTaskAsync));

                TaskStateHandler.HandleError(ex, task.State);
            }
        }

        /// <summary>
        /// Each synchronized container goes through two stream stages, a change check and then the
        /// incremental backup. The counters inherited from FeatureBase are sampled before and after
        /// each container to get per-container figures. Cancellation, disposal and server errors
        /// fail the stream, which makes this method throw; other errors are recorded against the
        /// container and only turn the result to false.
        /// </summary>
        internal async Task<bool> BackupContainersAsync(OfficeTaskDetails task, List<ProtectedObjectDetails> synchronizedContainers, User sourceAccount)
        {
            // A fresh actor system and materializer are built per call and disposed when the
            // stream completes or fails.
            using (var system = ActorSystem.Create("main", ActorConfiguration))
            using (var materializer = system.Materializer())
            {
                var additionalData = new Dictionary<string, object>
                {
                    ["userMail"] = sourceAccount.Mail
                };

                // Captured and written by the stream lambdas; SelectAsync with parallelism 1
                // processes one container at a time in each stage.
                var backupSuccess = true;
                await Source
                    .From(synchronizedContainers)
                    .SelectAsync(1, async current =>
                 {
                     // Stage one, change detection; an empty token is used when none is stored for
                     // this container.
                     var synchronizationToken = GetLocalSynchronizationTokenOrEmpty(current.ExternalSourceId);
                     bool hasChanges;
                     try
                     {
                         // Any unprotected item still pending forces every container through to
                         // the backup stage.
                         hasChanges = await _providerBase.HasChangesAsync(sourceAccount.Id, current.ExternalSourceId, additionalData, synchronizationToken) ||
                                         UnprotectedItems.Any();

                         synchronizationToken = _providerBase.SynchronizationToken.DeepCopy();
                     }
                     catch
                     {
                         // A failed change check counts as a change, so the container is backed up
                         // rather than skipped.
                         hasChanges = true;
                     }
                     if (!hasChanges)
                     {
                         Logger.Information("Backed up '0' of '0' {ItemTypeValue} from '{currentContainerPath}{ConstantsPathSeparator}{currentContainerName}' location)", ItemType.Value, current.Path, "/", current.Name);
                     }
                     // Pairs the container with its flag; only changed containers pass the Where,
                     // up to five are buffered ahead with backpressure, then the flag is dropped.
                     return (current, hasChanges);
                 }).Where(current => current.hasChanges).Buffer(5, OverflowStrategy.Backpressure).Select(c => c.current)//Detect any changes made from the last sync
                    .SelectAsync(1, async (container) =>
                    {
                        // Stage two, the backup of one container.
                        Logger.Information("Backing up incremental changes from '{containerPath}{ConstantsPathSeparator}{containerName}' location", container.Path, "/", container.Name);

                        // Snapshot of the shared counters; the finally block subtracts them to log
                        // and judge only this container's items. Example: success 40 before and 47
                        // after gives 7.
                        var lastSeenSuccessCount = _successItemsCount.Current;
                        var lastSeenTotalCount = _totalItemsCount.Current;

                        var protectedItems = new ConcurrentDictionary<string, TCloudItem>();
                        // Items still listed as unprotected for this container; the derived backup
                        // may add to it and fills protectedItems.
                        var unprotectedItems = FilterUnprotectedItemsToBackup(task, sourceAccount, container);
                        var synchronizationToken = GetLocalSynchronizationTokenOrEmpty(container.ExternalSourceId);
                        var containerBackupSuccess = false;

                        try
                        {
                            // A cancelled task stops here before any work on this container.
                            var cancellationToken = task.CancellationSource.Token;

                            cancellationToken.ThrowIfCancellationRequested();

                            await BackupIncrementalChangesAsync(task, container, synchronizationToken, sourceAccount, unprotectedItems, protectedItems);

                            containerBackupSuccess = true;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (ObjectDisposedException) { throw; }
                        catch (AggregateException ex) when (ex.InnerException is ServerException sre) { throw sre; }
                        catch (ServerException) { throw; }
                        catch (AggregateException ex) when ((ex.InnerException as ServiceException)?.IsMatch("ErrorSyncFolderNotFound") ?? false)
                        {
                            // A folder the service reports as not found is logged and counted as
                            // success, so its token handling proceeds as for a completed
                            // container.
                            Logger.Warning("Cant't find folder: '{folderName} with Id:'{folderId}', ExternalId: {folderExternalId}'", container.Name, container.Guid, container.ExternalSourceId);
                            containerBackupSuccess = true;
                        }
                        catch (AggregateException ex) when (ex.InnerException is SelridorTaskCanceledException)
                        {
                            // Cancellation wrapped in an aggregate is rethrown as
                            // SelridorTaskCanceledException, failing the stream.
                            throw new SelridorTaskCanceledException(ex);
                        }
                        catch (SelridorTaskCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, $"has thrown an exception", nameof(BackupFeatureBase<TCloudContainer, TCloudItem>), nameof(BackupContainersAsync));

                            // Other errors are recorded against the container's external id and
                            // the stream moves on to the next container.
                            ErrorHandler.SetError(container.ExternalSourceId, ex);
                        }
                        finally
                        {
                            // Runs after success, after a handled error, and before an error is
                            // rethrown.
                            var successItemsCount = _successItemsCount.Current - lastSeenSuccessCount;
                            var totalItemsCount = _totalItemsCount.Current - lastSeenTotalCount;

                            Logger.Information("Backed up '{currentSuccessItemsCount}' of '{currentTotalItemsCount}' {ItemTypeValue} from '{containerPath}{ConstantsPathSeparator}{containerName}' location", successItemsCount, totalItemsCount, ItemType.Value, container.Path, "/", container.Name);

                            // The local token and the unprotected changes are sent only when the
                            // container finished with at least one item and one success; otherwise
                            // its token is removed from the map so the bulk send after the stream
                            // leaves it out. Example: 3 items with 0 successes removes the token.
                            if (containerBackupSuccess && ShouldSendLocalSynchronizationToken(totalItemsCount:totalItemsCount, sucessItemsCount: successItemsCount))
                            {
                                await SendSynchronizationTokenAsync(task, LocalSynchronizationTokenKey(container.ExternalSourceId));

                                TCloudItem item;
                       
                                if (unprotectedItems.Any())
                                {
                                    await SendUnprotectedObjects(task, unprotectedItems);

                                    foreach (var ui in unprotectedItems.Keys)
                                    {
                                        UnprotectedItems.TryRemove(ui, out item);
                                    }

                                    unprotectedItems.Clear();
                                }

                                if (protectedItems.Any())
                                {
                                    await DeleteUnprotectedObjects(task, protectedItems);

                                    foreach (var ui in protectedItems.Keys)
                                    {
                                        UnprotectedItems.TryRemove(ui, out item);
                                    }

                                    protectedItems.Clear();
                                }

                            }
                            else
                            {
                                RemoveLocalSynchronizationToken(container.ExternalSourceId);
                            }

                            // Any container that did not finish makes the whole method return
                            // false, which ExecuteTaskAsync turns into an error status.
                            if (!containerBackupSuccess)
                            {
                                backupSuccess = false;
                            }
                        }

                        // Output is discarded by Sink.Ignore; only completion or failure matters.
                        return container;
                    })
                    .RunWith(Sink.Ignore<ProtectedObjectDetails>(), materializer);

                return backupSuccess;
            }
        }

        /// <summary>
        /// Removes the given keys from the server's unprotected list with requests carrying only
        /// ExternalSourceId; the dictionary values are not used.
        /// </summary>
        private Task<bool> DeleteUnprotectedObjects(OfficeTaskDetails task, ConcurrentDictionary<string, TCloudItem> protectedItems)
        {
            var request = protectedItems.Select(ui => new UnprotectedObjectRequest()
            {
                ExternalSourceId = ui.Key
            }
                );

            return _selridorRestService.DeleteUnprotectedObjectAsync(request, task.CancellationSource.Token);
        }

        /// <summary>
        /// Reports each item as unprotected with its key as ExternalSourceId, the item type name as
        /// Type, and JSON metadata holding the item and its UnprotectedAt time; Container is null
        /// here, so LoadUnprotectedObjectsAsync reads these entries back as items.
        /// </summary>
        private Task<bool> SendUnprotectedObjects(OfficeTaskDetails task, ConcurrentDictionary<string, TCloudItem> unprotectedItems)
        {

            // Select is deferred, so serialization and the UnprotectedAtKey cast run when the
            // service enumerates the request.
            var request = unprotectedItems.Select(ui => new UnprotectedObjectRequest()
            {
                ExternalSourceId = ui.Key,
                Metadata = JsonConvert.SerializeObject(new UnprotectedObject<TCloudContainer, TCloudItem>()
                {
                    Container = null,
                    Item = ui.Value,
                    UnprotectedAt = (long)ui.Value.AdditionalData[UnprotectedAtKey]
                }),
                Type = typeof(TCloudItem).Name
            }
            );

            return _selridorRestService.SendUnprotectedObjectsAsync(request, task.CancellationSource.Token);
        }

        [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "")]
        internal bool IsItemRemoved(Entity entity)
        {
            var additionalData = entity.AdditionalData;

            if (additionalData == null)
            {
                return false;
            }

            return additionalData.Any(k =>
                k.Key.Equals("@removed", StringComparison.InvariantCultureIgnoreCase) ||//the item is removed, process moving on
                k.Value != null && k.Value.ToString().Contains("@removed"));//the item is removed, process moving on
        }

        /// <summary>
        /// disk full or insufficient disk space exceptions
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        internal bool IsDiskFullException(Exception ex)
        {
            // Returns true only for an IOException whose HResult is one of the two values below;
            // every other exception, including other IO errors, gives false. StorageFlow rethrows
            // when this is true, failing the stream.
            if (ex is System.IO.IOException ioEx)
            {
                switch (ioEx.HResult)
                {
                    case -2147024784: return true; // Disk full exception
                    case 28: return true; // insufficient disk space
                    default: return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the structure sync by the container type's simple name. MailFolder and the flat
        /// types return lazy wrappers over async sequences, so nothing runs until the caller
        /// enumerates; DriveItem first replaces the caller's unprotectedItems with the filtered set
        /// and passes both dictionaries on by ref. Any other type throws NotImplementedException.
        /// </summary>
        internal IEnumerable<ProtectedObjectDetails> SynchronizeContainersStructure(OfficeTaskDetails task, IReadOnlyCollection<ProtectedObjectDetails> synchronizedContainers, User sourceAccount, SynchronizationToken token
            , ref ConcurrentDictionary<string, TCloudItem> unprotectedItems, ref ConcurrentDictionary<string, TCloudItem> protectedItems)
        {
           var fountType = typeof(TCloudContainer).Name;
            switch (fountType) {
                case "MailFolder":
                    return SynchronizeTreeContainersStructureAsync(task, synchronizedContainers, sourceAccount, token).ToEnumerable();
                case "Calendar":
                case "ContactFolder":
                    return SynchronizeFlatContainersStructure(task, synchronizedContainers, sourceAccount, token).ToEnumerable();
                case "DriveItem":
                    unprotectedItems = FilterUnprotectedItemsToBackup(task, sourceAccount);
                    return SynchronizeTreeContainersStructure(task, synchronizedContainers, sourceAccount, token, ref unprotectedItems, ref protectedItems);
                default:
                    throw new NotImplementedException(typeof(TCloudContainer).Name + " is not implemented yet");
            }
        }

        /// <summary>
        /// Throws unless overridden, so features with Calendar or ContactFolder containers must
        /// override it.
        /// </summary>
        internal virtual IAsyncEnumerable<ProtectedObjectDetails> SynchronizeFlatContainersStructure(OfficeTaskDetails task, IReadOnlyCollection<ProtectedObjectDetails> synchronizedContainers, User sourceAccount, SynchronizationToken token)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws unless overridden; the MailFolder path in SynchronizeContainersStructure calls
        /// it.
        /// </summary>
        internal virtual IAsyncEnumerable<ProtectedObjectDetails> SynchronizeTreeContainersStructureAsync(OfficeTaskDetails task, IReadOnlyCollection<ProtectedObjectDetails> containers, User sourceAccount, SynchronizationToken synchronizationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws unless overridden; the DriveItem path calls it, and ExecuteTaskAsync reports
        /// whatever it leaves in the two dictionaries.
        /// </summary>
        internal virtual IEnumerable<ProtectedObjectDetails> SynchronizeTreeContainersStructure(OfficeTaskDetails task, IReadOnlyCollection<ProtectedObjectDetails> containers, User sourceAccount, SynchronizationToken token
            , ref ConcurrentDictionary<string, TCloudItem> unprotectedItems, ref ConcurrentDictionary<string, TCloudItem> protectedItems)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stores the token under the global key only when it is set and reports whether it was; an
        /// unset token leaves any earlier value in place.
        /// </summary>
        internal bool TrySetGlobalSynchronizationToken(SynchronizationToken token)
        {
            if (token.IsSet)
            {
                SynchonizationTokens[OptionalPropertiesNames.GlobalSynchronizationToken] = token;
            }

            return token.IsSet;
        }

        /// <summary>
        /// Same rule per container, keyed by the local prefix plus the container's external source
        /// id, the key that LoadSynchronizationTokens, GetLocalSynchronizationTokenOrEmpty and the
        /// sends also use.
        /// </summary>
        internal bool TrySetLocalSynchronizationToken(string externalSourceId, SynchronizationToken token)
        {
            if (token.IsSet)
            {
                SynchonizationTokens[OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId] = token;
            }

            return token.IsSet;
        }

        #region Private

        /// <summary>
        /// Returns the stored global token, or a new empty one when none is stored.
        /// </summary>
        private SynchronizationToken GetGlobalSynchronizationTokenOrEmpty()
        {
            var token = new SynchronizationToken(Logger);

            if (SynchonizationTokens.ContainsKey(GlobalSynchronizationTokenKey))
            {
                token = SynchonizationTokens[OptionalPropertiesNames.GlobalSynchronizationToken];
            }

            return token;
        }

        private SynchronizationToken GetLocalSynchronizationTokenOrEmpty(string externalSourceId)
        {
            var token = new SynchronizationToken(Logger);

            if (SynchonizationTokens.ContainsKey(LocalSynchronizationTokenKey(externalSourceId)))
            {
                token = SynchonizationTokens[OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId];
            }

            return token;
        }

        /// <summary>
        /// Yields the root container first, then every descendant of the feature's container type
        /// found by a recursive search under it, streamed from the server with the task's
        /// cancellation token.
        /// </summary>
        private async IAsyncEnumerable<ProtectedObjectDetails> GetSynchronizedContainersAsync(OfficeTaskDetails task, IProtectedObjects service, ProtectedObjectDetails parent)
        {
            var searchRequest = new ProtectedObjectUserSearchRequest()
            {
                Parent = new NameAndGuidListRecord
                {
                    Guid= parent.Guid,
                    Name= parent.Name
                },
                Recursive = true,
                Types = new List<FileType>() { ContainerType.Value }
            };
            yield return parent;

            await foreach (var container in service.GetAllProtectedObjectsAsync(searchRequest, 25, task.CancellationSource.Token))
            {
                yield return container;
            }
        }

        /// <summary>
        /// Drops the container's local token from the shared map; a missing key is ignored.
        /// </summary>
        private void RemoveLocalSynchronizationToken(string externalId)
        {
            var syncTokenKey = LocalSynchronizationTokenKey(externalId);
            SynchonizationTokens.TryRemove(syncTokenKey, out var st);
        }

        private void LoadCustomParameterKeyRequests(OfficeTaskDetails task)
        {
            LoadForceFullBackupOrSetDefaultValue(task);
        }

        /// <summary>
        /// The Lazy reads task.Options when first accessed, and the Debug log right after forces
        /// that read.
        /// </summary>
        private void LoadForceFullBackupOrSetDefaultValue(OfficeTaskDetails task)
        {
            ForceFullBackup = new Lazy<bool>(() => task.Options.ForceFullBackup);
            Logger.Debug("Parameter: {@parameter}, value: {@value}", Enums_RequestParameterNames.ForceFullBackup, ForceFullBackup.Value);
        }

        /// <summary>
        /// Restores tokens saved in the task's optional properties. The global token is kept only
        /// if it parses as set; each property starting with the local prefix is parsed, and a set
        /// token is kept only when its container id matches a listed container. Unparsable tokens
        /// are logged as errors and skipped. Example: the prefix followed by A1, with container A1
        /// listed, is stored under the same key; with no A1 in the list it is silently dropped.
        /// </summary>
        private void LoadSynchronizationTokens(OfficeTaskDetails task, ReadOnlyCollection<ProtectedObjectDetails> containers)
        {

            Logger.Verbose("Optional properties from task: {@op}", task.Settings.OptionalProperties);

            if (task.Settings.OptionalProperties.ContainsKey(OptionalPropertiesNames.GlobalSynchronizationToken))
            {
                var synchronizationToken = new SynchronizationToken(Logger, task.Settings.OptionalProperties[OptionalPropertiesNames.GlobalSynchronizationToken]);

                if (synchronizationToken.IsSet)
                {
                    SynchonizationTokens.AddOrUpdate(OptionalPropertiesNames.GlobalSynchronizationToken, synchronizationToken, (key, oldValue) => synchronizationToken);
                }
                else
                {
                    Logger.Error("Could not load {@currentTokenName}. Last value is {@currentTokenValue}", OptionalPropertiesNames.GlobalSynchronizationToken,
                        task.Settings.OptionalProperties[OptionalPropertiesNames.GlobalSynchronizationToken]);
                }
            }

            foreach (var kvp in task.Settings.OptionalProperties)
            {
                if (kvp.Key.StartsWith(OptionalPropertiesNames.LocalSynchronizationToken))
                {
                    var mailFolderMessagesDelta = new SynchronizationToken(Logger, task.Settings.OptionalProperties[kvp.Key]);

                    if (mailFolderMessagesDelta.IsSet)
                    {
                        // Replace removes every occurrence of the prefix in the key, not just the
                        // leading one.
                        var containerId = kvp.Key.Replace(OptionalPropertiesNames.LocalSynchronizationToken, string.Empty);

                        if (containers.Any(c => c.ExternalSourceId == containerId))
                        {
                            SynchonizationTokens.AddOrUpdate(OptionalPropertiesNames.LocalSynchronizationToken + containerId, mailFolderMessagesDelta, (key, oldvalue) => mailFolderMessagesDelta);
                        }
                    }
                    else
                    {
                        Logger.Error("Could not load {@currentTokenName}. Last value is {@currentTokenValue}", kvp.Key, kvp.Value);
                    }
                }
            }

            Logger.Verbose("Synchronization tokens from task: {@op}", SynchonizationTokens);
        }

        /// <summary>
        /// Fetches all server entries for the container and item type names and rebuilds both maps
        /// from them. Metadata that fails to deserialize is skipped silently, and an entry holding
        /// both a container and an item counts as a container only. Returns true if either map is
        /// non-empty.
        /// </summary>
        private async Task<bool> LoadUnprotectedObjectsAsync(OfficeTaskDetails task)
        {
            var unprotectedContainersList = new List<TCloudContainer>();
            var unprotectedItemsList = new List<TCloudItem>();
            var types = new List<string>() { typeof(TCloudContainer).Name, typeof(TCloudItem).Name };
            await foreach (var unprotected in _selridorRestService.GetAllUnprotectedObjectsAsync(types).WithCancellation(task.CancellationSource.Token))
            {

                UnprotectedObject<TCloudContainer, TCloudItem> unprotectedObject = null;

                try
                {
                    unprotectedObject = JsonConvert.DeserializeObject<UnprotectedObject<TCloudContainer, TCloudItem>>(unprotected.Metadata);
                }
                catch { }

                if (unprotectedObject != null)
                {
                    if (unprotectedObject.Container != null)
                    {
                        unprotectedContainersList.Add(unprotectedObject.Container);
                    }
                    else if (unprotectedObject.Item!=null)
                    {
                        unprotectedItemsList.Add(unprotectedObject.Item);
                    }
                }
            }

            // ToDictionary throws on two entries with the same Id or on a null Id, which ends the
            // task through ExecuteTaskAsync's error handling.
            UnprotectedContainers = new ConcurrentDictionary<string, TCloudContainer>(unprotectedContainersList.ToDictionary(kvp => kvp.Id));
            UnprotectedItems = new ConcurrentDictionary<string, TCloudItem>(unprotectedItemsList.ToDictionary(kvp => kvp.Id));

            return UnprotectedContainers.Any() || UnprotectedItems.Any();
        }

        /// <summary>
        /// Example: for external id X, the key is the local prefix followed by X.
        /// </summary>
        private string LocalSynchronizationTokenKey(string externalSourceId) => OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId;

        /// <summary>
        /// Ensures the two-level folder path exists on the server: the CloudName folder under the
        /// user's root directory, then the folder named after the feature inside it. Each missing
        /// level is created with the current Unix time in milliseconds; a failed creation is logged
        /// as fatal and throws ServerException. The feature folder, existing or new, is returned.
        /// </summary>
        private async Task<ProtectedObjectDetails> RestoreContainerAsync(OfficeTaskDetails task, User sourceAccount)
        {
            ProtectedObjectDetails containerDetails = null;

            string userId = task.UserSettings.User.Guid;

            var cloud = _selridorRestService.GetRootDirectoryChildren(userId, TaskType.USER).FirstOrDefault(po => po.Name == CloudName.Value);

            if (cloud == null)
            {
                var rootDirecrory = _selridorRestService.GetRootDirectory(userId, TaskType.USER);

                cloud = CreateContainer(task, rootDirecrory, CloudName.Value, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (cloud == null)
                {
                    Logger.Fatal("{@containerType} '{@containerName}', path '{@containerPath}', action '{@actionName}' status failed", ContainerType.Value, CloudName.Value, rootDirecrory.Path, Office365ChangeType.Add);
                    throw new ServerException(string.Format("Could not create '{0}' {1}", CloudName.Value,ContainerType.Value));
                }

                Logger.Information("{@containerType} '{@containerName}', path '{@containerPath}', action '{@actionName}' status succeeded", ContainerType.Value, cloud.Name, rootDirecrory.Path, Office365ChangeType.Add);
            }

            containerDetails = await _selridorRestService.GetProtectedObjectChildrenAsync(cloud.Guid).FirstOrDefaultAsync(po => po.Name == FeatureName.Value);

            if (containerDetails == null)
            {
                // Only a newly created feature folder is given the provider's parent root id.
                var parentFolderRootId = await _providerBase.GetParentFolderRootIdAsync(sourceAccount.Id, null, task.CancellationSource.Token);
                containerDetails = CreateContainer(task, cloud, FeatureName.Value, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), parentFolderRootId);
                if (containerDetails == null)
                {
                    Logger.Fatal("{@containerType} '{@containerName}', path '{@containerPath}', action '{@actionName}' status failed", ContainerType.Value, FeatureName.Value, cloud.Path, Office365ChangeType.Add);
                    throw new ServerException(string.Format("Could not create '{0}' {1}", FeatureName.Value, ContainerType.Value));
                }
            }

            return containerDetails;
        }

        /// <summary>
        /// Sends one stored token as a PATCH of the task's optional properties under the same key;
        /// a missing key sends nothing, and a refused send is only logged.
        /// </summary>
        private async Task SendSynchronizationTokenAsync(OfficeTaskDetails task, string synchronizationTokenKey)
        {
            if (SynchonizationTokens.TryGetValue(synchronizationTokenKey, out var synchronizationToken))
            {
                Logger.Verbose("Sending synchronization token {@st}", synchronizationToken);

                if (await _selridorRestService.SendOptionalPropertiesAsync(task.Guid, new Dictionary<string, string>()
                   {
                       {
                           synchronizationTokenKey, synchronizationToken.ToString()
                       }
                   }, HttpMethod.Patch))
                {
                    Logger.Debug("Agent has sent 1 synchronization token");
                }
                else
                {
                    Logger.Error("Agent has not sent 1 synchronization token");
                }

            }

        }

        /// <summary>
        /// Sends the whole token map in one call, PUT for the mailbox feature and PATCH for others;
        /// failure is only logged.
        /// </summary>
        private async Task SendSynchronizationTokensAsync(OfficeTaskDetails task)
        {

            Logger.Verbose("Sending synchronization tokens {@sts}", SynchonizationTokens);

            if (await _selridorRestService.SendOptionalPropertiesAsync(task.Guid, SynchonizationTokens.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()),
                FeatureName.Value == "mailbox" ? HttpMethod.Put : HttpMethod.Patch))
            {
                Logger.Debug("Agent has sent {@numberOf} synchronization tokens", SynchonizationTokens.Count);
            }
            else
            {
                Logger.Error("Agent has not sent {@numberOf} synchronization tokens", SynchonizationTokens.Count);
            }
        }

        /// <summary>
        /// Example: 5 items with 0 successes gives false, so that container's token is removed
        /// rather than sent.
        /// </summary>
        private bool ShouldSendLocalSynchronizationToken(int totalItemsCount, int sucessItemsCount) => totalItemsCount > 0 && sucessItemsCount > 0;
        #endregion

        /// <summary>
        /// Stream stage that takes a batch of upload results and confirms them with the server.
        /// Items that failed without a temp guid, and cancelled items, skip the server call; the
        /// rest, including failures that do have a temp guid, are confirmed in one request with
        /// their success flag. The output lists skipped items first, then confirmed ones. Any error
        /// other than server or cancellation errors marks the whole batch failed with that error.
        /// </summary>
        protected Flow<IEnumerable<(T item, Office365ChangeType office365ChangeType, ProtectedObjectDetails fsContainerCreated,
             bool isSuccess, string projectedObjectGuid, string versionGuid, bool isNewFile, string tempGuid, bool isCanceled, Exception error)>
            , List<(T item, Office365ChangeType office365ChangeType, ProtectedObjectDetails fsContainerCreated, bool isSuccess, bool isCanceled, Exception error)>, NotUsed> SendConfirmationSavedFiles<T>(CancellationToken cancellationToken) where T : Entity
        {
            return Flow.Create<IEnumerable<(T item, Office365ChangeType office365ChangeType, ProtectedObjectDetails fsContainerCreated, bool isSuccess, string projectedObjectGuid, string versionGuid, bool isNewFile, string tempGuid, bool isCanceled, Exception error)>>().SelectAsync(1, async (current) =>
            {
                // Materialised once so the batch can be walked again in the error path.
                var currentList = current.ToList();

                try
                {
                    var result = new List<(T item, Office365ChangeType change, ProtectedObjectDetails containerCreated, bool isSuccess, bool isCanceled, Exception error)>();
                    var tmp = new List<(T item, Office365ChangeType change, ProtectedObjectDetails containerCreated, bool isSuccess, string projectedObjectGuid, string versionGuid, bool isNewFile, string tempGuid, bool isCanceled, Exception error)>();
                    foreach (var item in currentList)
                    {
                        var i = item;
                        if (string.IsNullOrEmpty(i.tempGuid) && !i.isSuccess && !i.isCanceled)
                        {
                            Logger.Verbose("Send confirmation is failed for {item}", item.item.Id);
                            result.Add((i.item, i.office365ChangeType, i.fsContainerCreated, false, i.isCanceled, i.error));
                        }
                        else if (i.isCanceled)
                        {
                            Logger.Verbose("Skip send confirmation for {item}", item.item.Id);
                            result.Add((i.item, i.office365ChangeType, i.fsContainerCreated, i.isSuccess, i.isCanceled, i.error));
                        }
                        else
                        {
                            Logger.Verbose("Start send confirmation for {item}", item.item.Id);
                            tmp.Add((i.item, i.office365ChangeType, i.fsContainerCreated, i.isSuccess, i.projectedObjectGuid, i.versionGuid, i.isNewFile, i.tempGuid, i.isCanceled, i.error));
                        }
                    }

                    // File size comes from DriveItem.Size, else from a "size" entry in
                    // AdditionalData cast to long, else 0.
                    var confirmations = tmp.Select(item => new ConfirmationSaveFileRequest
                    {
                        IsSuccess = item.isSuccess,
                        ProtectedObjectTempGuid = item.tempGuid,
                        ProtectedObjectGuid = item.projectedObjectGuid,
                        ProtectedObjectVersionGuid = item.versionGuid,
                        IsNewFile = item.isNewFile,
                        FileSize = item.item is DriveItem driveItem ? driveItem.Size ?? default : item.item.AdditionalData.ContainsKey("size") ? (long)item.item.AdditionalData["size"] : default
                    });

                    // Makes one call per batch; only an exception from it changes the items'
                    // outcome.
                    await _selridorRestService.SendConfirmationSavedFilesToFileSystemAsync(confirmations, cancellationToken);

                    foreach (var item in tmp)
                    {
                        var i = item;
                        Logger.Verbose("Finish send confirmation for {item}", item.item.Id);
                        result.Add((i.item, i.change, i.containerCreated, i.isSuccess, i.isCanceled, i.error));
                    }

                    return result;
                }
                catch (ServerException) { throw; }
                catch (SelridorTaskCanceledException) { throw; }
                catch (Exception ex)
                {
                    Logger.ErrorWithSource(ex, $"has thrown an exception", nameof(BackupFeatureBase<TCloudContainer, TCloudItem>), nameof(SendConfirmationSavedFiles));

                    // Every item of the batch is returned as failed and recorded in ErrorHandler
                    // by item Id.
                    var result = new List<(T item, Office365ChangeType change, ProtectedObjectDetails containerCreated, bool isSuccess, bool isCanceled, Exception error)>();
                    foreach (var item in currentList)
                    {
                        var i = item;
                        Logger.Verbose("Finish send confirmation as failed for {item}", i);
                        ErrorHandler.SetError(i.item.Id,ex);
                        result.Add((i.item, i.office365ChangeType, i.fsContainerCreated, false, i.isCanceled, ex));
                    }
                    return result;
                }
            });
        }

        /// <summary>
        /// Stream stage that moves each staged file into storage, running up to
        /// Configuration.ConcurrencySize uploads at once; SelectAsync keeps input order in its
        /// output. The staged temp file is removed afterwards whatever the outcome.
        /// </summary>
        protected Flow<(T entity, Office365ChangeType office365ChangeType, ProtectedObjectDetails fsContainerParent, bool isSuccess, string projectedObjectGuid, string tempGuid, bool isCanceled, Exception exception)
            , (T entity, Office365ChangeType office365ChangeType, ProtectedObjectDetails fsContainerParent, bool isSuccess, string projectedObjectGuid, string versionGuid, bool isNewFile, string tempGuid, bool isCanceled, Exception exception), NotUsed> StorageFlow<T>() where T : Entity
        {
            return Flow.Create<(T entity, Office365ChangeType office365ChangeType, ProtectedObjectDetails fsContainerParent, bool isSuccess, string projectedObjectGuid, string tempGuid, bool isCanceled, Exception exception)>().SelectAsync(Configuration.ConcurrencySize, async (current) =>
           {
               try
               {
                   // Failed or cancelled entries pass through unchanged, with no version guid and
                   // isNewFile false.
                   if (!current.isSuccess || current.isCanceled)
                   {
                       return (
                           current.entity,
                           current.office365ChangeType,
                           current.fsContainerParent,
                           current.isSuccess,
                           current.projectedObjectGuid,
                           null,
                           false,
                           current.tempGuid,
                           current.isCanceled,
                           current.exception
                       );
                   }

                   // A missing protected object guid marks a new file, which gets a fresh guid;
                   // every upload gets a fresh version guid. Example: an input guid P yields guid
                   // P, isNewFile false and a new version guid.
                   var isNewFile = current.projectedObjectGuid == null;
                   string versionGuid = Guid.NewGuid().ToString();
                   string guid = current.projectedObjectGuid ?? Guid.NewGuid().ToString();

                   await StorageProvider.UploadAsync(current.tempGuid, guid, versionGuid);

                   return (
                       current.entity,
                       current.office365ChangeType,
                       current.fsContainerParent,
                       current.isSuccess,
                       guid,
                       versionGuid,
                       isNewFile,
                       current.tempGuid,
                       current.isCanceled,
                       current.exception
                   );
               }
               catch (Exception ex)
               {
                   Logger.ErrorWithSource(ex, $"has thrown an exception", nameof(BackupFeatureBase<TCloudContainer, TCloudItem>), nameof(StorageFlow));

                   ErrorHandler.SetError(current.entity.Id, ex);

                   // A disk-full error is rethrown and fails the stream; other errors return the
                   // entry as failed, carrying the exception.
                   if (IsDiskFullException(ex))
                   {
                       throw;
                   }

                   return (
                      current.entity,
                      current.office365ChangeType,
                      current.fsContainerParent,
                      false,
                      current.projectedObjectGuid,
                      null,
                      false,
                      current.tempGuid,
                      current.isCanceled,
                      ex
                  );
               }
               finally
               {
                   // Removes the staged file on every path, including skipped entries and rethrown
                   // errors.
                   StageProvider.RemoveFileIfExists(current.tempGuid);
               }
           });
        }


    }
}
