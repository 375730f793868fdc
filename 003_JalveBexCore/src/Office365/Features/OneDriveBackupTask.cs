/*
 * Registers the OneDrive backup feature under the name "ONEDRIVE BACKUP" with a force-full-backup
 * custom parameter, and runs it for one task. The run resolves the task's user through Microsoft
 * Graph and obtains stage and storage providers. It then builds drive providers bound to that
 * user's OneDrive and hands the task to OneDriveBackupFeature. Errors other than cancellation are
 * written into the task state rather than thrown.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Enums;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.SelridorRestCommunication.Extension;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using MediatR;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
    /// <inheritdoc cref="IFeatureMetadata" />
    public sealed class OneDriveBackupTaskMetadata : FeatureMetadata
    {
        /// <inheritdoc />
        public OneDriveBackupTaskMetadata() : base(new FeatureName("ONEDRIVE BACKUP"), "onedrive", true, new CustomParameterKeyRequestBuilder().SetForceFullBackup(null).Build().ToImmutableArray())
        {
        }
    }

    /// <summary>
    /// Represents a task that is responsible for backup OneDrive data.
    /// </summary>
    [Feature(typeof(OneDriveBackupTaskMetadata), typeof(Office365Service))]
    public sealed class OneDriveBackupTask : IFeature, IAsyncDisposable
    {
        #region Fields

        /// <summary>
        /// Factories are injected so that each run gets providers built for its own user and
        /// configuration.
        /// </summary>
        private readonly DriveItemProvider.Factory _driveItemProviderFactory;
        private readonly ProviderBase.Factory<DriveItem> _providerBaseFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;

        #endregion

        #region Constructor

        public OneDriveBackupTask(ILogger logger,
            IMediator mediator,
            DriveItemProvider.Factory driveItemProviderFactory,
            ProviderBase.Factory<DriveItem> providerBase,
            MSGraphProvider.GraphFactory graphFactory,
            ErrorHandler errorHandler,
            Configuration configuration,
            TransferTimeHandler transferTimeHandler,
            FeatureHelper.Factory featureHelperFactory)
        {
            Logger = logger;
            _driveItemProviderFactory = driveItemProviderFactory;
            _providerBaseFactory = providerBase;
            _graphFactory = graphFactory;
            Mediator = mediator;
            ErrorHandler = errorHandler;
            Configuration = configuration;
            TransferTimeHandler = transferTimeHandler;
            _featureHelperFactory = featureHelperFactory;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Public and settable, unlike the other dependencies, which are fixed at construction.
        /// </summary>
        public ILogger Logger { get; set; }

        private IMediator Mediator { get; }

        private ErrorHandler ErrorHandler { get; }

        private Configuration Configuration { get; }

        private TransferTimeHandler TransferTimeHandler { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Nothing is held between runs; the providers are created and disposed inside
        /// ExecuteTaskAsync.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return default;
        }

        /// <summary>
        /// The configuration argument feeds only OfficeTaskDetails. The injected Configuration is
        /// what the providers and the feature receive.
        /// </summary>
        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService selridorRestService, Configuration configuration)
        {
            try
            {
                // A helper is created per task, keyed by the task Guid.
                var featureHelper = _featureHelperFactory(task.Guid);

                var taskDetails = new OfficeTaskDetails(task, configuration);
                // Disposed when the try block ends, after the backup feature has finished using
                // it.
                using var graphProvider = _graphFactory(Logger, taskDetails.Config);

                var email = taskDetails.UserSettings.User.Email;
                // The user is looked up by email. A null result throws UserNotFoundException,
                // which the general catch records in the task state.
                var sourceAccount = await graphProvider.GetUserAsync(email);
                if (sourceAccount == null)
                    throw new UserNotFoundException(email);

                var (stageProvider, storageProvider) = await featureHelper.GetDefaultProvidersAsync(task.AdditionalProperties, selridorRestService, task.CancellationSource.Token);

                // Both providers are bound to the source account's Id and the OneDrive drive.
                using var driveItemProvider = _driveItemProviderFactory(Logger, graphProvider, taskDetails.Config, sourceAccount.Id, WellKnownDriveName.OneDrive);
                using var providerBase = _providerBaseFactory(Logger, graphProvider, taskDetails.Config, sourceAccount.Id, TransferTimeHandler, Configuration, WellKnownDriveName.OneDrive);
                var backupFeature = new OneDriveBackupFeature(Logger, driveItemProvider, selridorRestService, providerBase, Mediator, sourceAccount, stageProvider, storageProvider, ErrorHandler, Configuration, TransferTimeHandler);
                // Awaiting here keeps the using-scoped providers alive until the whole backup
                // finishes.
                await backupFeature.ExecuteTaskAsync(task, selridorRestService, Configuration);
            }
            catch (SelridorTaskCanceledException)
            {
                // Cancellation propagates to the caller instead of being stored as a task error.
                throw;
            }
            catch (ServiceException ex1) when (ex1.IsMatch("ResourceNotFound"))
            {
                Logger.FatalWithSource(ex1, "has thrown an exception");
                TaskStateHandler.HandleError(ex1, task.State);
                task.State.StateType = TaskStateType.COMPLETED;
            }
            catch (Exception ex)
            {
                Logger.FatalWithSource(ex, "has thrown an exception");
                // Any other failure is logged as fatal and stored in the task state without being
                // rethrown.
                TaskStateHandler.HandleError(ex, task.State);
            }
        }

        #endregion
    }
}
