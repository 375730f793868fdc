/*
 * Base for Office 365 backup features that keep protected objects on a REST service. It creates,
 * patches and deletes container records, streams items by external source id, checks the server
 * version against a minimum, and turns shared atomic counters into a final task state. Derived
 * classes supply the container and item file types, names and minimum server version through Lazy
 * properties, and implement ExecuteTaskAsync and DisposeAsync. Processing code increments the
 * protected internal counters. SetTaskStatusAndProgress only reads them, so it gives a correct
 * result only after all counting has finished. Each container change drops the cached
 * synchronization token for that container's external source id.
 */
using Akka.Configuration;
using Akka.Util.Internal;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using MediatR;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
    public abstract class FeatureBase : IFeature, IAsyncDisposable
    {
        #region Constructor
        protected FeatureBase(ILogger logger,
                              IPublicSelridorRestService selridorRestService,
                              IMediator mediator,
                              ErrorHandler errorHandler,
                              Configuration configuration,
                              TransferTimeHandler transferTimeHandler)
        {
            _selridorRestService = selridorRestService;
            Logger = logger;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
        }
        #endregion Constructor

        #region Fields

        /// <summary>
        /// Private, so derived classes reach this stored service only through the helper methods
        /// below, even though ExecuteTaskAsync also receives a service argument.
        /// </summary>
        private readonly IPublicSelridorRestService _selridorRestService;

        #endregion Fields

        #region Properties

        // This is protected internal, because we need to increment _backupSize in TryProcessRequest.
        // https://getakka.net/api/Akka.Util.Internal.AtomicCounterLong.html#Akka_Util_Internal_AtomicCounterLong_Current
        protected internal readonly AtomicCounterLong _backupSize = new AtomicCounterLong(0);
        /// <summary>
        /// Items and containers are counted separately. For each kind, success plus skipped is
        /// treated as processed and compared with the total in SetTaskStatusAndProgress.
        /// </summary>
        protected internal readonly AtomicCounter _successContainersCount = new AtomicCounter(0);
        protected internal readonly AtomicCounter _successItemsCount = new AtomicCounter(0);
        protected internal readonly AtomicCounter _totalContainersCount = new AtomicCounter(0);
        protected internal readonly AtomicCounter _totalItemsCount = new AtomicCounter(0);
        protected internal readonly AtomicCounter _totalProcessedItemsCount = new AtomicCounter(0);
        protected internal readonly AtomicCounter _totalSkippedContainersCount = new AtomicCounter(0);
        protected internal readonly AtomicCounter _totalSkippedItemsCount = new AtomicCounter(0);

        protected IMediator Mediator { get; }

        protected ErrorHandler ErrorHandler { get; }
        
        protected Configuration Configuration { get; }

        protected TransferTimeHandler TransferTimeHandler { get; }

        public ILogger Logger { get; set; }
        #endregion Properties

        #region PublicMethods

        /// <summary>
        /// Starts as the Akka default configuration. It can be replaced before actors are built
        /// from it.
        /// </summary>
        internal Config ActorConfiguration { get; set; } = ConfigurationFactory.Default();

        /// <summary>
        /// Keys are OptionalPropertiesNames.LocalSynchronizationToken followed by an external
        /// source id. A ConcurrentDictionary lets parallel work remove entries without extra
        /// locking.
        /// </summary>
        internal ConcurrentDictionary<string, SynchronizationToken> SynchonizationTokens { get; set; } = new ConcurrentDictionary<string, SynchronizationToken>();
        #endregion Properties

        internal ProtectedObjectDetails CreateContainer(OfficeTaskDetails task, ProtectedObjectDetails parent, string name, long lastWriteTime,
            string externalSourceId = null, Dictionary<string, object>? additionalData = null)
        {
            // The new object is always a DIRECTORY whose parent is referenced by both guid and
            // name, so a container can only be created under an existing ProtectedObjectDetails.
            var createRequest = new ProtectedObjectRequest()
            {
                AdditionalData = additionalData,
                ExternalSourceId = externalSourceId,
                Name = name,
                LastWriteTime = lastWriteTime,
                Parent = new NameAndGuidListRecord()
                {
                    Guid = parent.Guid,
                    Name = parent.Name
                },
                Type = FileType.DIRECTORY
            };
            // Cancellation is checked after the request is built but before the token cache or the
            // service is touched, so a cancelled task leaves both unchanged.
            task.CancellationSource.Token.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(externalSourceId))
            {
                // A null or empty id skips removal. TryRemove returns false for an absent key, and
                // that result is ignored.
                _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId, out var _);
            }
            return _selridorRestService.CreateProtectedObject(createRequest);
        }

        protected async Task<bool> IsServerCompatibleAsync(CancellationToken? cancellationToken = null)
        {
            // The cast to IApiService sits outside the try, so a service lacking that interface
            // throws instead of returning false. Errors from the version call also propagate.
            string serverVersion = await((IApiService)_selridorRestService).GetServerVersionAsync(cancellationToken);
            var versionArray = serverVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Only the first two dot-separated parts are used, so "5.3.1" becomes
                // Version(5,3). A single part such as "5" or a non-numeric part throws inside the
                // try, is logged, and yields false.
                int major = int.Parse(versionArray[0]);
                int minor = int.Parse(versionArray[1]);
                var version = new Version(major, minor);
                return version >= ServerCompabilityVersion.Value;
            }
            catch
            {
                Logger.Error("The SELRIDOR server has returned version in invalid format. Current value is {serverVersion}", serverVersion);
            }
            return false;
        }

        internal async Task<bool> RemoveContainerAsync(OfficeTaskDetails task, ProtectedObjectDetails container, CancellationToken cancellationToken)
        {
            // The task's own token gates the call, while the caller's token is passed to the
            // delete request.
            task.CancellationSource.Token.ThrowIfCancellationRequested();
            if (await _selridorRestService.DeleteContainerAsTaskAsync(container.Guid, cancellationToken))
            {
                // The cached token is dropped only after a successful delete. Unlike the other
                // helpers, a whitespace-only id is also skipped here.
                if (!string.IsNullOrWhiteSpace(container.ExternalSourceId))
                {
                    _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.LocalSynchronizationToken + container.ExternalSourceId, out var _);
                }
                return true;
            }
            return false;
        }

        protected void SetTaskStatusAndProgress(OfficeTaskDetails agentTask, bool anyErrorOccurred, bool cancelled = false)
        {
            // A true argument always gives FAILED. Otherwise an error outranks cancellation, and
            // COMPLETED is returned only when neither is flagged.
            TaskStateType GetStateType(bool failed)
            {
                if (failed)
                {
                    return TaskStateType.FAILED;
                }
                return anyErrorOccurred ? TaskStateType.FAILED : cancelled ? TaskStateType.CANCELLED : TaskStateType.COMPLETED;
            }

            // Skipped items count as processed, so a run that skips some items can still reach the
            // all-processed branch.
            var processedItemsCount = _successItemsCount.Current + _totalSkippedItemsCount.Current;
            var processedContainersCount = _successContainersCount.Current + _totalSkippedContainersCount.Current;

            // The summary is replaced on every call, even when no branch below matches.
            agentTask.State.TaskSummary = new TaskSummary(_totalItemsCount.Current,
                                                                _totalSkippedItemsCount.Current,
                                                                _successItemsCount.Current,
                                                                _totalContainersCount.Current,
                                                                _successContainersCount.Current,
                                                                _totalSkippedContainersCount.Current,
                                                                _backupSize.Current,
                                                                TransferTimeHandler.Elapsed);

            // Example: 10 items with 8 succeeded and 2 skipped, plus 3 containers all succeeded.
            // This branch is taken, and the state is COMPLETED unless an error or cancellation was
            // flagged.
            if (processedItemsCount == _totalItemsCount.Current && processedContainersCount == _totalContainersCount.Current) // Everything has been processed
            {
                agentTask.State.StateType = GetStateType(false);
                agentTask.State.Message = $"Processed all {_successItemsCount.Current} {ItemType.Value.ToString()} and all {_successContainersCount.Current} {ContainerType.Value.ToString()}";
                agentTask.State.ErrorCodes = ErrorHandler.GetReturnCodeCounts();
            }
            else if ((_successItemsCount.Current > 0 && processedItemsCount < _totalItemsCount.Current) ||
                (_successContainersCount.Current > 0 && processedContainersCount < _totalContainersCount.Current))
            {

                // Reached when a kind with at least one success is incomplete, for example 5 of 10
                // items succeeded with none skipped. The result is FAILED, marked Partial.
                agentTask.State.StateType = GetStateType(true);
                agentTask.State.Message = $"Processed {_successItemsCount.Current} of {_totalItemsCount.Current} {ItemType.Value.ToString()} and {_successContainersCount.Current} of {_totalContainersCount.Current} {ContainerType.Value.ToString()}";
                agentTask.State.TaskSummary.Partial = true;
                agentTask.State.ErrorCodes = ErrorHandler.GetReturnCodeCounts();
            }
            else if ((_successItemsCount.Current == 0 && processedItemsCount < _totalItemsCount.Current) ||
                 (_successContainersCount.Current == 0 && processedContainersCount < _totalContainersCount.Current))
            {
                // Reached when an incomplete kind has no successes, for example all items
                // succeeded but 0 of 2 containers. The result is FAILED and not Partial. If
                // processed counts exceed the totals, no branch matches, and StateType, Message
                // and ErrorCodes keep their earlier values.
                agentTask.State.StateType = GetStateType(true);
                agentTask.State.Message = $"Processed {_successItemsCount.Current} of {_totalItemsCount.Current} {ItemType.Value.ToString()} and {_successContainersCount.Current} of {_totalContainersCount.Current} {ContainerType.Value.ToString()}";
                agentTask.State.TaskSummary.Partial = false;
                agentTask.State.ErrorCodes = ErrorHandler.GetReturnCodeCounts();
            }

            // Publishes whichever state type the task holds now, including an unchanged one when
            // no branch applied.
            Mediator.Publish(new Infrastructure.Diagnostics.DiagnosticData(agentTask.Guid, agentTask.FeatureId, state: agentTask.State.StateType), agentTask.CancellationSource.Token);
        }

        internal ProtectedObjectDetails UpdateContainer(OfficeTaskDetails task, string guid, bool deleted, string externalSourceId = null)
        {
            // The patch carries only the deleted flag and the external source id. Other fields of
            // the object are not part of the request.
            var updateRequest = new ProtectedObjectsPatchRequest()
            {
                Deleted = deleted,
                ExternalSourceId = externalSourceId
            };
            // Unlike CreateContainer, the token is removed before the cancellation check, so a
            // cancelled call still drops the cached token.
            if (!string.IsNullOrEmpty(externalSourceId))
            {
                _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId, out var _);
            }
            task.CancellationSource.Token.ThrowIfCancellationRequested();
            return _selridorRestService.UpdateProtectedObject(guid, updateRequest);
        }

        protected Task<ProtectedObjectDetails> UpdateContainerAsync(OfficeTaskDetails task, string guid, bool deleted,
            string externalSourceId = null)
        {
            // Asynchronous twin of UpdateContainer with the same ordering. It passes the task's
            // token to the REST call.
            var updateRequest = new ProtectedObjectsPatchRequest()
            {
                Deleted = deleted,
                ExternalSourceId = externalSourceId
            };
            if (!string.IsNullOrEmpty(externalSourceId))
            {
                _ = SynchonizationTokens.TryRemove(OptionalPropertiesNames.LocalSynchronizationToken + externalSourceId, out var _);
            }
            task.CancellationSource.Token.ThrowIfCancellationRequested();
            return _selridorRestService.UpdateProtectedObjectAsync(guid, updateRequest, task.CancellationSource.Token);
        }

        protected async IAsyncEnumerable<ProtectedObjectDetails> GetAllItemsByExternalSourceIdAsync(string externalId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The search filters by one external source id and by ItemType only, so containers
            // sharing that id are not returned.
            var request = new ProtectedObjectUserSearchRequest()
            {
                ExternalSourceIds = new string[] { externalId },
                Types = new List<FileType>() { ItemType.Value }
            };
            var result = _selridorRestService.GetAllProtectedObjectsAsync(request, cancellationToken: cancellationToken);
            // Items are yielded as they arrive, without buffering. EnumeratorCancellation lets a
            // token supplied through WithCancellation reach the service call.
            await foreach (var item in result.ConfigureAwait(false))
            {
                yield return item;
            }
        }

        #region Properties

        /// <summary>
        /// Lazy lets derived classes compute these values once, on first use.
        /// </summary>
        internal abstract Lazy<string> CloudName { get; }

        internal abstract Lazy<FileType> ContainerType { get; }

        internal abstract Lazy<string> FeatureName { get; }

        internal abstract Lazy<FileType> ItemType { get; }

        internal abstract Lazy<Version> ServerCompabilityVersion { get; }
        #endregion Properties

        #region AbstractMethods

        public abstract Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService restService, Configuration configuration);

        public abstract ValueTask DisposeAsync();
        #endregion AbstractMethods

        internal string GetDisplayName(object entity)
        {
            string name;
            // The switch is on the runtime type's simple name, so any class with one of these
            // names matches whatever its namespace.
            switch (entity.GetType().Name)
            {
                case "MailFolder":
                case "ContactFolder":
                    // Dynamic binding reads the property at run time. A matching type without that
                    // property throws a binder exception instead of a compile error.
                    name = ((dynamic)entity).DisplayName;
                    break;

                case "Calendar":
                case "DriveItem":
                    name = ((dynamic)entity).Name;
                    break;

                default:
                    // Any other entity type throws, so callers must pass only the four listed
                    // kinds.
                    throw new NotImplementedException(entity.GetType().Name + " is not implemented yet");
            }
            return name;
        }
    }
}
