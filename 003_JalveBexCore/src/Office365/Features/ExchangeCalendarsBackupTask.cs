/*
 * Backs up one user's Exchange calendars for a single task run. The task looks up the mailbox
 * owner through a Graph provider and obtains stage and storage providers for the feature. It then
 * builds event, attachment and calendar providers that share that Graph provider and passes them
 * all to ExchangeCalendarsBackupFeature, which performs the backup. The nested using blocks
 * dispose the providers in reverse order of creation once the feature returns. Cancellation
 * propagates to the caller, while any other failure is logged and recorded on the task state
 * instead of being rethrown.
 */
using Serilog;
using MediatR;
using System;
using System.Threading.Tasks;
using JalveBex.Core.Feature;
using Microsoft.Graph;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Enum;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.Core.Stream;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Exceptions;
using System.Collections.Immutable;
using JalveBex.Core.Office365.Infrastructure.Handlers;


namespace JalveBex.Core.Office365.Features
{
    public sealed class ExchangeCalendarsBackupTaskMetadata : FeatureMetadata
    {
        /// <summary>
        /// Declares the feature's display name and key, and a custom parameter list whose only
        /// entry is the force-full-backup key, built with a null value.
        /// </summary>
        public ExchangeCalendarsBackupTaskMetadata()
            : base(new FeatureName("EXCHANGE CALENDARS BACKUP"),
                  "calendars",
                  true,
                  new CustomParameterKeyRequestBuilder().SetForceFullBackup(null).Build().ToImmutableArray())
        { }
    }

    [Feature(typeof(ExchangeCalendarsBackupTaskMetadata), typeof(Office365Service))]
    public sealed class ExchangeCalendarsBackupTask : IFeature, IAsyncDisposable
    {
        /// <summary>
        /// These factories are invoked on every ExecuteTaskAsync call, so each run gets its own
        /// provider instances rather than sharing them across tasks.
        /// </summary>
        private readonly AttachmentProvider.Factory _attachmentProviderFactory;
        private readonly EventProvider.Factory _eventProviderFactory;
        private readonly ProviderBase.Factory<Calendar> _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;

        public ExchangeCalendarsBackupTask(Serilog.ILogger logger,
                                     IMediator mediator,
                                     AttachmentProvider.Factory attachmentProviderFactory,
                                     EventProvider.Factory eventProviderFactory,
                                     ProviderBase.Factory<Calendar> providerBase,
                                     MSGraphProvider.GraphFactory graphFactory,
                                     ErrorHandler errorHandler,
                                     Configuration configuration,
                                     TransferTimeHandler transferTimeHandler,
                                     FeatureHelper.Factory featureHelperFactory)
        {
            Logger = logger;
            _attachmentProviderFactory = attachmentProviderFactory;
            _eventProviderFactory = eventProviderFactory;
            _providerBaseFactory = providerBase;
            _graphFactory = graphFactory;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
            _featureHelperFactory = featureHelperFactory;
        }

        public Serilog.ILogger Logger { get; set; }

        private MediatR.IMediator Mediator { get; }

        private ErrorHandler ErrorHandler { get; }

        private Configuration Configuration { get; }

        private TransferTimeHandler TransferTimeHandler { get; }

        /// <summary>
        /// Nothing is held between runs, because every provider is created and disposed inside
        /// ExecuteTaskAsync, so there is nothing to release here.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return new ValueTask(Task.CompletedTask);
        }

        /// <summary>
        /// The configuration argument is used only to build OfficeTaskDetails. The providers and
        /// the backup feature receive the injected Configuration property instead.
        /// </summary>
        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService, Configuration configuration)
        {
            try
            {
                var featureHelper = _featureHelperFactory(task.FeatureId);
                var taskDetails = new OfficeTaskDetails(task, configuration);
                using (var graphProvider = _graphFactory(Logger, taskDetails.Config))
                {
                    // The email is assumed to be present. A null Graph lookup result raises
                    // UserNotFoundException, which reaches the general catch below and is recorded
                    // on the task state rather than thrown to the caller.
                    string email = taskDetails.UserSettings.User.Email!;
                    var sourceAccount = await graphProvider.GetUserAsync(email);

                    if (sourceAccount is null)
                    {
                        throw new UserNotFoundException(email);
                    }

                    // Stage and storage providers come from the task's additional properties, and
                    // their setup observes the task's cancellation token.
                    var (stageProvider, storageProvider) = await featureHelper
                        .GetDefaultProvidersAsync(task.AdditionalProperties!,
                                                  selridorRestService,
                                                  task.CancellationSource.Token);
                    using (var eventProvider = _eventProviderFactory.Invoke(Logger, graphProvider, TransferTimeHandler, Configuration))
                    {
                        using (var attachmentProvider = _attachmentProviderFactory.Invoke(Logger, TransferTimeHandler, graphProvider))
                        {
                            // The calendar provider is scoped to the resolved account's Id, not
                            // the email, and is created with no well-known drive name.
                            using (var caledarProvider = _providerBaseFactory.Invoke(Logger, graphProvider, taskDetails.Config, sourceAccount.Id!, TransferTimeHandler, Configuration, WellKnownDriveName.None))
                            {
                                var backupFeature = new ExchangeCalendarsBackupFeature(Logger, selridorRestService, eventProvider, attachmentProvider, caledarProvider, Mediator, sourceAccount, stageProvider, storageProvider, ErrorHandler, Configuration, TransferTimeHandler);
                                // The backup feature owns the whole backup flow, and the providers
                                // must stay undisposed until this call completes.
                                await backupFeature.ExecuteTaskAsync(task, selridorRestService, Configuration);
                            }
                        }
                    }
                }
            }
            catch (SelridorTaskCanceledException)
            {
                // The bare throw keeps the original stack and lets cancellation reach the caller
                // rather than being treated as a task error.
                throw;
            }
            catch (Exception ex)
            {
                Logger.FatalWithSource(ex, "has thrown an exception", nameof(ExchangeCalendarsBackupTask), nameof(ExecuteTaskAsync));
                // The exception and the task state go to TaskStateHandler.HandleError, and the
                // method then returns normally, so callers see no exception for these failures.
                var state = task.State;
                TaskStateHandler.HandleError(
                   ex,
                   state
                );
            }
        }
    }
}
