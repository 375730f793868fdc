/*
 * Backs up one user's Exchange contacts by building the per-run providers and handing them to
 * ExchangeContactsBackupFeature. The user's email from the task settings is looked up through a
 * Graph provider, and stage and storage providers come from a FeatureHelper bound to the task's
 * feature id. The contact provider and the folder provider are then built around that Graph
 * provider and the resolved account. Cancellation escapes to the caller, while any other exception
 * is logged and written to the task state instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.ValueObjects;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using MediatR;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    [Feature(typeof(ExchangeContactsBackupTaskMetadata), typeof(Office365Service))]
    public sealed class ExchangeContactsBackupTask : IFeature, IAsyncDisposable
    {
        /// <summary>
        /// These factories are called inside ExecuteTaskAsync with values known only per task, such
        /// as the task's config and the resolved account id.
        /// </summary>
        private readonly Providers.ContactProvider.Factory _contactProviderFactory;
        private readonly ProviderBase<ContactFolder>.Factory _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;

        public ExchangeContactsBackupTask(ILogger logger, IMediator mediator,
            Providers.ContactProvider.Factory contactProviderFactory,
            ProviderBase<ContactFolder>.Factory providerBase, MSGraphProvider.GraphFactory graphFactory,
            ErrorHandler errorHandler, Core.DTO.Configuration configuration, TransferTimeHandler transferTimeHandler,
            FeatureHelper.Factory featureHelperFactory)
        {
            Logger = logger;
            _contactProviderFactory = contactProviderFactory;
            _providerBaseFactory = providerBase;
            _graphFactory = graphFactory;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
            _featureHelperFactory = featureHelperFactory;
        }

        public ILogger Logger { get; set; }
        private IMediator Mediator { get; }
        private ErrorHandler ErrorHandler { get; }
        private Core.DTO.Configuration Configuration { get; }
        private TransferTimeHandler TransferTimeHandler { get; }

        /// <summary>
        /// Returns a completed ValueTask because every provider is created and disposed inside
        /// ExecuteTaskAsync, so the instance holds nothing to release.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return new ValueTask();
        }

        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService,
            Core.DTO.Configuration configuration)
        {
            try
            {
                var featureHelper = _featureHelperFactory(task.FeatureId);

                // Task details use the configuration argument, while the providers and the feature
                // below get the injected Configuration property.
                var taskDetails = new OfficeTaskDetails(task, configuration);
                var email = taskDetails.UserSettings.User.Email;

                // The using declaration disposes the Graph provider when the method exits, after
                // the feature run and also when an exception is caught.
                using var graphProvider =
                    _graphFactory(Logger, taskDetails.Config);

                var sourceAccount = await graphProvider.GetUserAsync(email);
                // A missing user raises UserNotFoundException, which the general catch below logs
                // and records in the task state.
                if (sourceAccount is null) throw new UserNotFoundException(email);

                var (stageProvider, storageProvider) = await featureHelper.GetDefaultProvidersAsync(
                    task.AdditionalProperties, selridorRestService, task.CancellationSource.Token);

                using var contactProvider = _contactProviderFactory(Logger, TransferTimeHandler,
                    Configuration, graphProvider);
                // Folder access is scoped to the resolved account id, with WellKnownDriveName.None
                // as the drive name.
                using var providerBase = _providerBaseFactory(Logger, graphProvider, taskDetails.Config,
                    sourceAccount.Id, TransferTimeHandler, Configuration, DTO.Exchange.Enum.WellKnownDriveName.None);
                // Awaited inside the using scope, so all three providers stay alive until the
                // backup finishes.
                await
                    new ExchangeContactsBackupFeature(Logger, selridorRestService, contactProvider, providerBase,
                            Mediator, sourceAccount, stageProvider, storageProvider, ErrorHandler, Configuration,
                            TransferTimeHandler)
                        .ExecuteTaskAsync(task, selridorRestService, Configuration);
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation is rethrown so the caller sees it rather than having it recorded as
                // a task error.
                throw;
            }
            catch (Exception e)
            {
                Logger.FatalWithSource(e, "has thrown an exception",
                    nameof(ExchangeContactsBackupTask), nameof(ExecuteTaskAsync));
                // After logging, the error is stored in task.State and the method returns normally
                // without rethrowing.
                TaskStateHandler.HandleError(e, task.State);
            }
        }
    }
}
