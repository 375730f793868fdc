/*
 * Declares the ONEDRIVE RESTORE feature and its entry point, which checks the destination account
 * and then hands the restore itself to OneDriveRestoreFeature. The metadata class names the
 * feature and the custom parameters it takes. The task class receives provider factories and
 * shared handlers through its constructor and keeps them between runs. Each ExecuteTaskAsync call
 * builds one Graph provider, creates the per-run providers on top of it, runs the feature, and
 * disposes them all when the call ends. Cancellation reaches the caller, while any other failure
 * is logged and recorded on the task state instead of being thrown.
 */
using Akka;
using Akka.Streams.Dsl;
using JalveBex.Core.Demo;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.Requests;
using JalveBex.Core.SelridorRestCommunication.Requests.Outbound.Microsoft;
using JalveBex.Core.SelridorRestCommunication.Task.Action;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.DTO.Register;
using JalveBex.Core.Office365.Infrastructure.Actor;
using JalveBex.Core.Office365.Infrastructure.Constant;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.MicrosoftBinder.Metadata;
using JalveBex.Core.Office365.Infrastructure.Stream;
using JalveBex.Core.Office365.Infrastructure.Stream.Factory;
using JalveBex.Core.Office365.Interface;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.SynchronizationActor.OneDrive;
using JalveBex.Core.Statistics;
using JalveBex.Core.Statistics.Task;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using MediatR;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO.Exchange.Enum;

namespace JalveBex.Core.Office365.Features
{
    /// <summary>
    ///     Imports the specified given OneDrive account.
    /// </summary>
    public sealed class OneDriveRestoreTaskMetadata : FeatureMetadata
    {
        /// <summary>
        /// The builder chain lists the custom parameter keys that tasks of this feature take, and
        /// turns them into an immutable array for the base class.
        /// </summary>
        public OneDriveRestoreTaskMetadata() : base(
            // Task name
            new FeatureName("ONEDRIVE RESTORE"),
            // Short name
            "onedrive",
            /*SupportsDescription*/true,
            // Required custom parameters
            new CustomParameterKeyRequestBuilder()
                .SetDeleted()
                .SetDestinationAccountMail()
                .SetExcludeFromRestore()
                .SetIncludeInRestore()
                .SetOverwrite()
                .SetPath()
                .SetPointInTime()
                .Build()
                .ToImmutableArray())
        {
        }
    }

    /// <summary>
    /// The attribute pairs this task with its metadata type and with Office365Service; between runs
    /// the task holds nothing except its injected dependencies.
    /// </summary>
    [Feature(typeof(OneDriveRestoreTaskMetadata), typeof(Office365Service))]
    public sealed class OneDriveRestoreTask : IFeature, IAsyncDisposable
    {
        /// <summary>
        /// These are factories rather than instances because every provider is built per run around
        /// that run's Graph provider and disposed when the run finishes.
        /// </summary>
        private readonly OneDriveProvider.Factory _oneDriveProviderFactory;
        private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
        private readonly BatchProvider.Factory _batchProviderFactory;
        private readonly ContactProvider.Factory _contactProviderFactory;
        private readonly EventProvider.Factory _eventProviderFactory;
        private readonly ProviderBase.Factory<DriveItem> _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;

        public OneDriveRestoreTask(
            ILogger logger,
            IMediator mediator,
            OneDriveProvider.Factory oneDriveProviderFactory,
            OneDriveUploadSessionHandler uploadSessionHandler,
            ContactProvider.Factory contactProviderFactory,
            BatchProvider.Factory batchProviderFactory,
            EventProvider.Factory eventProviderFactory,
            ProviderBase.Factory<DriveItem> providerBase,
            FeatureHelper.Factory featureHelperFactory,
            MSGraphProvider.GraphFactory graphFactory,
            ErrorHandler errorHandler,
            Configuration configuration,
            TransferTimeHandler transferTimeHandler)
        {
            Logger = logger;
            _oneDriveProviderFactory = oneDriveProviderFactory;
            _uploadSessionHandler = uploadSessionHandler;
            _contactProviderFactory = contactProviderFactory;
            _batchProviderFactory = batchProviderFactory;
            _eventProviderFactory = eventProviderFactory;
            _providerBaseFactory = providerBase;
            _featureHelperFactory = featureHelperFactory;
            _graphFactory = graphFactory;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
        }

        public ILogger Logger { get; set; }

        private IMediator Mediator { get; }

        private ErrorHandler ErrorHandler { get; }

        private Configuration Configuration { get; }

        private TransferTimeHandler TransferTimeHandler { get; }

        /// <summary>
        /// Nothing held across runs needs releasing, so disposal completes at once; the per-run
        /// providers are disposed inside ExecuteTaskAsync instead.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return default;
        }

        /// <summary>
        ///     Executes the task asynchronous.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="selridorRestService">The selridor rest service.</param>
        /// <param name="configuration">The configuration.</param>
        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService, Configuration configuration)
        {
            try
            {
                // The configuration argument is used only here, to build the task details; the
                // providers and the feature below receive the injected Configuration instead.
                var taskDetails = new OfficeTaskDetails(task, configuration);
                using var graphProvider = _graphFactory(Logger, taskDetails.Config);
                // Resolves the destination account named in the task options; when the result is
                // null there is no account to restore into, and this method does nothing more.
                var user = await graphProvider.VerifyUserAccount(selridorRestService, taskDetails, task.Options.Destination);

                if (user is not null)
                {
                    // Using declarations dispose these providers in reverse order when the if
                    // block ends, which is after the awaited restore finishes and before
                    // graphProvider, the provider they are all built on.
                    using var oneDriveProvider = _oneDriveProviderFactory.Invoke(Logger, graphProvider);
                    using var batchProvider = _batchProviderFactory.Invoke(Logger, graphProvider);
                    using var eventProvider = _eventProviderFactory.Invoke(Logger, graphProvider, TransferTimeHandler, Configuration);
                    using var contactProvider = _contactProviderFactory.Invoke(Logger, TransferTimeHandler, Configuration, graphProvider);
                    // This provider is scoped to the verified user's id, with no well-known drive
                    // name.
                    using var providerBase = _providerBaseFactory.Invoke(Logger, graphProvider, taskDetails.Config, user.Id, TransferTimeHandler, Configuration, WellKnownDriveName.None);

                    // The helper is keyed by the task's Guid.
                    var featureHelper = _featureHelperFactory(task.Guid);
                    var feature = new OneDriveRestoreFeature(
                        Logger,
                        Mediator,
                        selridorRestService,
                        oneDriveProvider,
                        batchProvider,
                        contactProvider,
                        providerBase,
                        _uploadSessionHandler,
                        featureHelper,
                        user,
                        ErrorHandler,
                        Configuration,
                        TransferTimeHandler);

                    await feature.ExecuteTaskAsync(task, selridorRestService, Configuration);
                }
            }
            catch (SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged and written to the task state, then swallowed, so
                // the call still returns normally to its caller.
                Logger.FatalWithSource(e, "has thrown an exception");
                TaskStateHandler.HandleError(e, task.State);
            }
        }
    }
}
