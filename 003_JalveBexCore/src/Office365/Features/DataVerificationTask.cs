/*
 * Runs a data verification job for one protected user's OneDrive. It checks that the protected
 * entity type is the one supported user type, gets the default stage and storage providers, and
 * maps the user record from the REST service to a Microsoft Graph user. It then builds a drive
 * item provider for that user and hands everything to DataVerificationFeature. Cancellation
 * exceptions pass through to the caller. Every other failure is logged and written into the task
 * state instead of being rethrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Feature;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    [Feature(typeof(DataVerificationTaskMetadata), typeof(Office365Service))]
    public class DataVerificationTask : IFeature
    {
        private readonly FeatureHelper.Factory _featureHelperFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;
        private readonly DriveItemProvider.Factory _driveItemProviderFactory;
        private readonly ErrorHandler _errorHandler;

        public ILogger Logger { get; set; }

        public DataVerificationTask(ILogger logger, FeatureHelper.Factory featureHelperFactory,
            MSGraphProvider.GraphFactory graphFactory, DriveItemProvider.Factory driveItemProviderFactory,
            ErrorHandler errorHandler)
        {
            Logger = logger;
            _featureHelperFactory = featureHelperFactory;
            _graphFactory = graphFactory;
            _driveItemProviderFactory = driveItemProviderFactory;
            _errorHandler = errorHandler;
        }

        public ValueTask DisposeAsync()
        {
            // Nothing is held between calls, so a default (already completed) ValueTask is
            // returned.
            return default;
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types",
            Justification = "All errors must be handled")]
        public async Task ExecuteTaskAsync(TaskDetailsForAgent task, IPublicSelridorRestService restService,
            Configuration configuration)
        {
            try
            {
                var featureHelper = _featureHelperFactory(task.FeatureId);
                var taskDetails = new DataVerificationTaskDetails(task, configuration);

                // The comparison ignores case, so "TallatixUser" also passes. Any other type
                // throws, and the general catch below records that as a task error.
                if (!string.Equals(
                    taskDetails.DataVerificationSettings.ProtectedEntityType,
                    "tallatixuser",
                    StringComparison.InvariantCultureIgnoreCase))
                    throw new NotImplementedException($"ProtectedEntityType {taskDetails.DataVerificationSettings.ProtectedEntityType} is not supported");

                var (stageProvider, storageProvider) = await featureHelper
                    .GetDefaultProvidersAsync(task.AdditionalProperties, restService, task.CancellationSource.Token).ConfigureAwait(false);

                // Using declarations dispose in reverse order at the end of the try block, so
                // driveItemProvider is disposed before graphProvider. Both live until the feature
                // has finished.
                using var graphProvider = _graphFactory(Logger, taskDetails.Config);
                var user = await GetUserAsync(restService, graphProvider, taskDetails.DataVerificationSettings.ProtectedEntityGuid)
                    .ConfigureAwait(false);

                using var driveItemProvider = _driveItemProviderFactory(Logger, graphProvider, taskDetails.Config, user.Id,
                    WellKnownDriveName.OneDrive);

                var feature = new DataVerificationFeature(configuration, Logger, restService, stageProvider,
                    storageProvider, driveItemProvider, _errorHandler);

                await feature.ExecuteTaskAsync( 
                        taskDetails,
                        user.Id,
                        user.Mail)
                    .ConfigureAwait(false);
            }
            catch (SelridorTaskCanceledException)
            {
                // Rethrown so a cancellation reaches the caller instead of being recorded as a
                // task failure by the catch below.
                throw;
            }
            catch (Exception e)
            {
                Logger.FatalWithSource(e, "has thrown an exception", nameof(DataVerificationTask), nameof(ExecuteTaskAsync));
                // The error is stored on the task state and the method then returns normally, so
                // callers see no exception for these failures.
                TaskStateHandler.HandleError(e, task.State);
            }
        }

        /// <summary>
        /// Looks the user up in two steps: the REST service's user record by guid, then Graph by
        /// that record's email. A null Graph result becomes UserNotFoundException, which
        /// ExecuteTaskAsync records as a task error.
        /// </summary>
        private async Task<User> GetUserAsync(IPublicSelridorRestService restService, IMSGraphProvider graphProvider, string guid)
        {
            var selridorUser = await restService.GetSelridorUserAsync(guid).ConfigureAwait(false);
            var msUser = await graphProvider.GetUserAsync(selridorUser.Email).ConfigureAwait(false);

            if (msUser is null)
                throw new UserNotFoundException(selridorUser.Email);

            return msUser;
        }
    }
}
