/*
 * Runs a restore of Exchange calendar data for an Office 365 account. The metadata class supplies
 * the feature's name, the "calendars" string, a true flag and a list of custom parameter keys. The
 * task builds per-run providers from injected factories and verifies the destination account
 * through Graph. It then passes everything to ExchangeCalendarsRestoreFeature. Cancellation is
 * rethrown, while any other exception is logged and recorded on the task state instead of being
 * thrown.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Events;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.Exchange.Requests;
using JalveBex.Core.Office365.Infrastructure.Authentication;
using JalveBex.Core.Office365.Infrastructure.Builders;
using JalveBex.Core.Office365.Infrastructure.Events;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Metadata;
using MediatR;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    public sealed class ExchangeCalendarsRestoreTaskMetadata : FeatureMetadata
    {
        /// <summary>
        /// Each option setter (container, deleted, destination mailbox, exclude, include,
        /// overwrite, point in time) is called with null, and the built collection is turned into
        /// an immutable array for the base constructor.
        /// </summary>
        public ExchangeCalendarsRestoreTaskMetadata() :
            base(new FeatureName("EXCHANGE CALENDARS RESTORE"), "calendars", true,
                new CustomParameterKeyRequestBuilder()
                    .SetContainer(null)
                    .SetDeleted(null)
                    .SetDestinationAccountMail(null)
                    .SetExcludeFromRestore(null)
                    .SetIncludeInRestore(null)
                    .SetOverwrite(null)
                    .SetPointInTime(null)
                    .Build()
                    .ToImmutableArray())
        {
        }
    }

    /// <summary>
    /// The attribute pairs this task with its metadata type and with Office365Service.
    /// </summary>
    [Feature(typeof(ExchangeCalendarsRestoreTaskMetadata), typeof(Office365Service))]
    public sealed class ExchangeCalendarsRestoreTask : 
        IFeature,
        IAsyncDisposable
    {
        /// <summary>
        /// Factories are stored instead of providers because the providers need the per-task config
        /// and the verified account, which exist only inside ExecuteTaskAsync.
        /// </summary>
        private readonly ContactProvider.Factory _contactProviderFactory;
        private readonly BatchProvider.Factory _batchProviderFactory;
        private readonly EventProvider.Factory _eventProviderFactory;
        private readonly EWSProvider.Factory _ewsProviderFactory;
        private readonly ProviderBase<Calendar>.Factory _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;

        public ExchangeCalendarsRestoreTask(
            ILogger logger,
            IMediator mediator,
            ContactProvider.Factory contactProviderFactory,
            BatchProvider.Factory batchProviderFactory,
            EventProvider.Factory eventProviderFactory,
            EWSProvider.Factory ewsProviderFactory,
            ProviderBase<Calendar>.Factory providerBase,
            MSGraphProvider.GraphFactory graphFactory,
            ErrorHandler errorHandler,
            JalveBex.Core.DTO.Configuration configuration,
            TransferTimeHandler transferTimeHandler,
            FeatureHelper.Factory featureHelperFactory)
        {
            Logger = logger;
            _contactProviderFactory = contactProviderFactory;
            _batchProviderFactory = batchProviderFactory;
            _eventProviderFactory = eventProviderFactory;
            _ewsProviderFactory = ewsProviderFactory;
            _providerBaseFactory = providerBase;
            _graphFactory = graphFactory;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            // This injected configuration feeds the providers and the feature, while
            // ExecuteTaskAsync's own configuration argument is used only to build
            // OfficeTaskDetails.
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
            _featureHelperFactory = featureHelperFactory;
        }

        public ILogger Logger { get; set; }
        private IMediator Mediator { get; }
        private ErrorHandler ErrorHandler { get; }
        private JalveBex.Core.DTO.Configuration Configuration { get; }
        private TransferTimeHandler TransferTimeHandler { get; }
       
        /// <summary>
        /// Returns a completed ValueTask, because the disposable providers are created and disposed
        /// within ExecuteTaskAsync.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return default;
        }

        public async Task ExecuteTaskAsync(
            TaskDetailsForAgent task, 
            IPublicSelridorRestService selridorRestService, 
            JalveBex.Core.DTO.Configuration configuration)
        {
            try
            {
                var taskDetails = new OfficeTaskDetails(task, configuration);
                // Every other provider receives this Graph provider, so it is declared with using
                // var and stays alive until the feature call at the end of the block has finished.
                using var graphProvider = _graphFactory(Logger, taskDetails.Config);

                var userAccount =
                    await graphProvider.VerifyUserAccount(selridorRestService, taskDetails, task.Options.Destination);

                // A null result ends the task quietly, without running the restore and without
                // creating the other providers.
                if(userAccount is null)
                    return;

                // The helper is keyed by the task Guid and is shared by the EWS provider and the
                // feature.
                var featureHelper = _featureHelperFactory(task.Guid);
                // The EWS provider is bound to the verified account's mail address, and unlike the
                // providers below it is not in a using declaration.
                var ewsProvider = _ewsProviderFactory(Logger, Configuration, taskDetails.Config, userAccount.Mail,
                    featureHelper);
                using var batchProvider = _batchProviderFactory(Logger, graphProvider);
                using var eventProvider = _eventProviderFactory(Logger, graphProvider, TransferTimeHandler, Configuration);
                using var contactProvider = _contactProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
                // This provider is scoped to the verified account's Id, with
                // WellKnownDriveName.None.
                using var providerBase = _providerBaseFactory(Logger, graphProvider, taskDetails.Config,
                    userAccount.Id, TransferTimeHandler, Configuration, WellKnownDriveName.None);
                // The event metadata provider combines the Graph provider with the batch provider
                // created above.
                var eventMetadataProvider = new EventMetadataProvider(Logger, Configuration, graphProvider, batchProvider);

                // The feature gets the constructor's Configuration both in its constructor and in
                // the ExecuteTaskAsync call, not the configuration argument of this method.
                await new ExchangeCalendarsRestoreFeature(Logger,Mediator, selridorRestService,
                        ewsProvider, eventProvider, contactProvider, providerBase,featureHelper,userAccount , Configuration, ErrorHandler, TransferTimeHandler, eventMetadataProvider)
                    .ExecuteTaskAsync(task, selridorRestService, Configuration);
            }
            catch(SelridorTaskCanceledException)
            {
                // Cancellation is rethrown so that it reaches the caller instead of being turned
                // into an error state by the handler below.
                throw;
            }
            catch(Exception e)
            {
                Logger.FatalWithSource(e, $"has thrown an exception", nameof(ExchangeCalendarsRestoreTask), nameof(ExecuteTaskAsync));
                // After logging, the exception is not rethrown; the failure is recorded only
                // through the task's state.
                TaskStateHandler.HandleError(e, task.State);
            }
        }
    }
}
