/*
 * Runs a data-verification feature against one user's OneDrive for the Office 365 service.
 * ExecuteTaskAsync checks the task type and entity kind, then builds a stage provider and a Graph
 * provider from the task's Graph configuration. It resolves the user through the REST service and
 * then Graph, opens a drive-item provider on that user's OneDrive, and hands everything to
 * DataVerificationFeature. Providers are scoped with using declarations, so they stay open until
 * the feature finishes and are then disposed.
 */
using System.Collections.Immutable;
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using JetBrains.Annotations;
using Microsoft.Graph;
using Serilog;
using User = Microsoft.Graph.User;

namespace JalveBex.Core.Office365.Features.DataVerification
{
    [UsedImplicitly]
    public sealed class DataVerificationTaskMetadata : FeatureMetadata
    {
        /// <summary>
        /// Registers under FeatureName, passing the parameter keys from an unconfigured
        /// CustomParameterKeyRequestBuilder as an immutable array.
        /// </summary>
        public DataVerificationTaskMetadata()
            : base(FeatureName, "", false,
                new CustomParameterKeyRequestBuilder()
                    .Build()
                    .ToImmutableArray())
        {
        }

        public static readonly FeatureName FeatureName = new("DATA VERIFICATION");
    }

    /// <summary>
    /// Links the task to its metadata and to Office365Service.
    /// </summary>
    [Feature(typeof(DataVerificationTaskMetadata), typeof(Office365Service))]
    public class DataVerificationTask : IFeature, IFeature<ICloudTask>
    {
        readonly FeatureHelper.Factory _featureHelperFactory;
        readonly MSGraphProvider.GraphFactory _graphFactory;
        readonly DriveItemProvider.Factory _driveItemProviderFactory;
        public ILogger Logger { get; set; }

        public DataVerificationTask(ILogger logger,
            FeatureHelper.Factory featureHelperFactory,
            MSGraphProvider.GraphFactory graphFactory,
            DriveItemProvider.Factory driveItemProviderFactory)
        {
            Logger = logger;
            _featureHelperFactory = featureHelperFactory;
            _graphFactory = graphFactory;
            _driveItemProviderFactory = driveItemProviderFactory;
        }

        /// <summary>
        /// Holds nothing to release, because every disposable provider is created and disposed
        /// inside a single ExecuteTaskAsync call.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return default;
        }

        public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService restService, JalveBex.Core.DTO.Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender,
            ActorMaterializer actorMaterializer)
        {
            var featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            // A task that is not an IDataVerificationCloudTask throws here, before any stage,
            // Graph or drive work starts.
            var cloudTask = task as IDataVerificationCloudTask ?? throw new InvalidOperationException("Can't cast task to IDataVerificationCloudTask");

            // Only User entities are handled, and any other kind throws NotImplementedException.
            if (cloudTask.ProtectedEntityType != ProtectedEntityType.User)
                throw new NotImplementedException($"ProtectedEntityType {cloudTask.ProtectedEntityType} is not supported");

            using var stageProvider = featureHelper.GetStageProvider(task);

            // Missing GraphConfig throws before any Graph call. Using declarations dispose in
            // reverse order, so driveItemProvider is released before graphProvider.
            using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig ?? throw new InvalidOperationException("Missing GraphConfig"), configuration);
            var user = await GetUserAsync(restService, graphProvider, cloudTask.ProtectedEntityGuid ?? throw new InvalidOperationException("Missing ProtectedEntityGuid"), cloudTask.CancellationSource.Token);
            // The provider is bound to the resolved Graph user's id and the OneDrive drive, so all
            // drive reads target that user.
            using var driveItemProvider = _driveItemProviderFactory(Logger, graphProvider, errorHandler, cloudTask.GraphConfig, user.Id!, WellKnownDriveName.OneDrive);
            var dataVerificationFeature = new DataVerificationFeature(configuration, Logger, restService, stageProvider, driveItemProvider, errorHandler);
            await dataVerificationFeature.ExecuteTaskAsync(cloudTask, user.Id!, user.Mail);
        }

        /// <summary>
        /// Two lookups are chained: the internal record, fetched by guid, supplies ExternalSourceId
        /// and Email, both required, and Graph then returns the user by them.
        /// </summary>
        async Task<User> GetUserAsync(IPublicCloudRestService restService, IMSGraphProvider graphProvider, string guid, CancellationToken cancellationToken)
        {
            var userDetails = await restService.GetUserAsync(guid, cancellationToken);
            return await graphProvider.GetUserByIdAsync(userDetails.ExternalSourceId ?? throw new InvalidOperationException("Missing ExternalSourceId"),
                userDetails.Email ?? throw new InvalidOperationException("Missing Email"));
        }
    }
}
