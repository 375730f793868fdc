/*
 * Registers and runs an Exchange mailbox restore. The metadata class declares the feature's name,
 * the "mailbox" string, a flag and the custom parameter keys the task accepts. Each run resolves
 * the destination user through a Graph provider and builds per-run providers around that user and
 * the shared Graph provider. It then hands them to ExchangeMailboxRestoreFeature, which does the
 * restore. Cancellation propagates to the caller, while any other exception is logged and recorded
 * on the task state.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using JalveBex.Core.Feature;
using JalveBex.Core.Feature.Common;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Metadata;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Services;
using global::JalveBex.Core.DTO;
using global::JalveBex.Core.Office365.DTO.Exchange.Enum;
using MediatR;
using Microsoft.Graph;
using Serilog;
using Serilog.Context;


namespace JalveBex.Core.Office365.Features
{
    public sealed class ExchangeMailboxRestoreTaskMetadata : FeatureMetadata
    {
        /// <summary>
        /// The parameter keys are collected by the builder chain and frozen into an immutable
        /// array, so the key set cannot change after registration.
        /// </summary>
        public ExchangeMailboxRestoreTaskMetadata() : base(
            new FeatureName("EXCHANGE MAILBOX RESTORE"),
            "mailbox",
            true,
            new CustomParameterKeyRequestBuilder()
                .SetPath().SetDeleted().SetDestinationAccountMail()
                .SetExcludeFromRestore().SetIncludeInRestore()
                .SetOverwrite()
                .SetPointInTime().Build().ToImmutableArray()
        )
        { }
    }

    /// <summary>
    /// The attribute ties this task to its metadata class and to Office365Service.
    /// </summary>
    [Feature(typeof(ExchangeMailboxRestoreTaskMetadata), typeof(Office365Service))]
    public sealed class ExchangeMailboxRestoreTask : IFeature, IAsyncDisposable
    {
        /// <summary>
        /// Only stores the injected factories and shared services. Providers are created in
        /// ExecuteTaskAsync, so each run gets its own set.
        /// </summary>
        public ExchangeMailboxRestoreTask(ILogger logger, IMediator mediator,
            MessageProvider.Factory messageProviderFactory, ContactProvider.Factory contactProviderFactory,
            BatchProvider.Factory batchProviderFactory, EventProvider.Factory eventProviderFactory,
            EWSProvider.Factory ewsProviderFactory, ProviderBase.Factory<MailFolder> providerBase,
            FilesystemStageProvider.Factory stageProviderFactory, StorageProvider.Resolve storageProviderResolver,
            MSGraphProvider.GraphFactory graphFactory, ErrorHandler errorHandler, Configuration configuration,
            TransferTimeHandler transferTimeHandler, FeatureHelper.Factory featureHelperFactory)
        {
            Logger = logger;
            _messageProviderFactory = messageProviderFactory;
            _contactProviderFactory = contactProviderFactory;
            _batchProviderFactory = batchProviderFactory;
            _eventProviderFactory = eventProviderFactory;
            _ewsProviderFactory = ewsProviderFactory;
            _providerBaseFactory = providerBase;
            _stageProviderFactory = stageProviderFactory;
            _storageProviderResolver = storageProviderResolver;
            _graphFactory = graphFactory;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
            _featureHelperFactory = featureHelperFactory;
        }
        /// <summary>
        /// Logger is the only publicly settable member. The others are fixed at construction.
        /// </summary>
        public ILogger Logger { get; set; }
        private IMediator Mediator { get; }
        private ErrorHandler ErrorHandler { get; }
        private Configuration Configuration { get; }
        private TransferTimeHandler TransferTimeHandler { get; }
        private readonly MessageProvider.Factory _messageProviderFactory;
        private readonly ContactProvider.Factory _contactProviderFactory;
        private readonly BatchProvider.Factory _batchProviderFactory;
        private readonly EventProvider.Factory _eventProviderFactory;
        private readonly EWSProvider.Factory _ewsProviderFactory;
        private readonly ProviderBase.Factory<MailFolder> _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FilesystemStageProvider.Factory _stageProviderFactory;
        private readonly StorageProvider.Resolve _storageProviderResolver;
        private readonly FeatureHelper.Factory _featureHelperFactory;


        /// <summary>
        /// The configuration argument is used only to build OfficeTaskDetails. The providers and
        /// the feature receive the injected Configuration property instead.
        /// </summary>
        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService,
            Configuration configuration)
        {
            try
            {
                var taskDetails = new OfficeTaskDetails(task, configuration);
                var graphProvider = _graphFactory(Logger, taskDetails.Config);
                var user = await graphProvider.VerifyUserAccount(selridorRestService, taskDetails, task.Options.Destination);
                // A null user ends the run here, without starting the feature and without
                // recording an error on the task state.
                if (user is null)
                {
                    return;
                }

                // The using declarations dispose these providers when the try block ends, which
                // happens after the feature's ExecuteTaskAsync has completed.
                using var messageProvider = _messageProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
                // The helper is keyed by the task Guid and is passed to both the EWS provider and
                // the feature.
                var helper = _featureHelperFactory(task.Guid);
                // The EWS provider is bound to the verified user's mail address, not to the raw
                // destination option.
                var ewsProvider = _ewsProviderFactory(Logger, Configuration, taskDetails.Config, user.Mail, helper);
                using var batchProvider = _batchProviderFactory(Logger, graphProvider);
                using var eventProvider = _eventProviderFactory(Logger, graphProvider, TransferTimeHandler, Configuration);
                using var contactProvider = _contactProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
                // The folder provider is scoped to the verified user's Id, with no well-known
                // drive.
                using var providerBase = _providerBaseFactory(Logger, graphProvider, taskDetails.Config, user.Id, TransferTimeHandler, Configuration, WellKnownDriveName.None);
                // This provider shares graphProvider and batchProvider, so it depends on
                // batchProvider, which is disposed at the end of the block.
                var messageMetadataProvider = new MessageMetadataProvider(Logger, Configuration, graphProvider, batchProvider);

                // The feature receives the stage factory and storage resolver rather than built
                // instances.
                var feature = new ExchangeMailboxRestoreFeature(Logger, Mediator,  selridorRestService, messageProvider, contactProvider, ewsProvider,
                    providerBase, _stageProviderFactory, _storageProviderResolver, user, ErrorHandler, Configuration,
                    TransferTimeHandler, messageMetadataProvider, helper);
                await feature.ExecuteTaskAsync(task, selridorRestService, Configuration);
            }
            catch (SelridorTaskCanceledException)
            {
                // Rethrown unchanged so that the caller sees the cancellation rather than a
                // handled error.
                throw;
            }
            catch (Exception e)
            {
                Logger.FatalWithSource(e, "has thrown an exception", nameof(ExchangeMailboxRestoreTask), nameof(ExecuteTaskAsync));
                // The exception is swallowed after its state is recorded, so the method still
                // completes normally.
                TaskStateHandler.HandleError(e, task.State);
            }
        }
        public ValueTask DisposeAsync()
        {
            // Returns an already completed ValueTask. The task holds no disposable resources of
            // its own, because its providers are disposed inside ExecuteTaskAsync.
            return default;
        }
    }
}
