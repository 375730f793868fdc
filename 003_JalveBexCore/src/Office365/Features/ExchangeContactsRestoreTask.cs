/*
 * Registers an Exchange contacts restore feature and runs it for one agent task. The metadata
 * class names the feature and declares the restore parameter keys it accepts, and the Feature
 * attribute ties that metadata to the task class under the Office365 service. A run resolves a
 * Graph client, checks that the destination account exists, builds the contact, folder, batch and
 * metadata providers around that one client, and hands them to ExchangeContactsRestoreFeature to
 * do the restore. Cancellation reaches the caller, while any other failure is logged and recorded
 * on the task state.
 */
#region

using System;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Metadata;
using Serilog;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Builders;
using System.Collections.Immutable;
using MediatR;

#endregion

namespace JalveBex.Core.Office365.Features
{
    public sealed class ExchangeContactsRestoreTaskMetadata : FeatureMetadata
    {
        /// <summary>
        /// Every key is set with null, so only the key names are declared here; the built list is
        /// turned into an immutable array for the base metadata.
        /// </summary>
        public ExchangeContactsRestoreTaskMetadata() : base(new FeatureName("EXCHANGE CONTACTS RESTORE"),
            "contacts", true, new CustomParameterKeyRequestBuilder()
                .SetContainer(null)
                .SetDeleted(null)
                .SetDestinationAccountMail(null)
                .SetExcludeFromRestore(null)
                .SetIncludeInRestore(null)
                .SetOverwrite(null)
                .SetPointInTime(null)
                .Build().ToImmutableArray())
        {
        }
    }

    [Feature(typeof(ExchangeContactsRestoreTaskMetadata), typeof(Office365Service))]
    public sealed class ExchangeContactsRestoreTask : IFeature, IAsyncDisposable
    {   
        /// <summary>
        /// These are factories rather than instances, so each run creates its own providers bound
        /// to that run's Graph client.
        /// </summary>
        private readonly ContactProvider.Factory _contactProviderFactory;
        private readonly ContactFolderProvider.Factory _contactFolderProviderFactory;
        private readonly BatchProvider.Factory _batchProviderFactory;
        private readonly ProviderBase.Factory<Microsoft.Graph.ContactFolder> _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;

        public ExchangeContactsRestoreTask(ILogger logger, IMediator mediator, ContactProvider.Factory contactProviderFactory, ContactFolderProvider.Factory contactFolderProviderFactory, BatchProvider.Factory batchProviderFactory, ProviderBase.Factory<Microsoft.Graph.ContactFolder> providerBase, FeatureHelper.Factory featureHelperFactory, MSGraphProvider.GraphFactory graphFactory, ErrorHandler errorHandler, Configuration configuration, TransferTimeHandler transferTimeHandler)
        {
            Logger = logger;
            _contactProviderFactory = contactProviderFactory;
            _contactFolderProviderFactory = contactFolderProviderFactory;
            _batchProviderFactory = batchProviderFactory;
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
        /// Returns an already completed ValueTask because the per-run providers are disposed by the
        /// using declarations inside ExecuteTaskAsync.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return default;
        }

        public async Task ExecuteTaskAsync(SelridorRestCommunication.DTO.TaskDetailsForAgent task,
           SelridorRestCommunication.IPublicSelridorRestService selridorRestService, Configuration configuration)
        {
            try
            {
                var taskDetails = new OfficeTaskDetails(task, configuration);
                // Disposed only when the method exits, after the feature has finished, since every
                // provider created below wraps this client.
                using var graphProvider = _graphFactory(Logger, taskDetails.Config);

                var destinationAccount = await graphProvider.VerifyUserAccount(selridorRestService, taskDetails, task.Options.Destination);
                // A null account ends the run before any provider is created, and this method
                // records no error on the task state.
                if (destinationAccount == null)
                    return;
                
                using var batchProvider = _batchProviderFactory(Logger, graphProvider);
                using var contactProvider = _contactProviderFactory(Logger, TransferTimeHandler,Configuration, graphProvider);
                using var contactFolderProvider = _contactFolderProviderFactory(Logger, graphProvider);
                // Unlike the other providers, this one also receives the destination account's Id
                // and the task's Graph configuration.
                using var providerBase = _providerBaseFactory(Logger, graphProvider, taskDetails.Config, destinationAccount.Id, TransferTimeHandler, Configuration);
                var metadataProvider = new ContactMetadataProvider(Logger, Configuration, graphProvider, batchProvider);
                var featureHelper = _featureHelperFactory(task.Guid);
                await new ExchangeContactsRestoreFeature(Logger, Mediator, selridorRestService, contactProvider,
                        contactFolderProvider, providerBase, featureHelper, destinationAccount,
                        ErrorHandler, Configuration, TransferTimeHandler, metadataProvider)
                    .ExecuteTaskAsync(task, selridorRestService, Configuration);
            }
            catch (SelridorTaskCanceledException)
            {
                // Rethrown unchanged so that cancellation is not caught by the general handler
                // below and recorded as a task error.
                throw;
            }
            catch (Exception ex)
            {
                Logger.FatalWithSource(ex, "has thrown an exception");
                // The exception is not rethrown: after logging, the error is applied to task.State
                // and the method completes normally.
                TaskStateHandler.HandleError(ex, task.State);
            }
        }
    }
}
