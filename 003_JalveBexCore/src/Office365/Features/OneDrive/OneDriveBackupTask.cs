/*
 * Declares the OneDrive backup feature's metadata and the task that builds the per-run services
 * for one user's backup. `ExecuteTaskAsync` requires an `IUserCloudTask` with a `GraphConfig`,
 * looks up the user through Graph, creates the stage, drive-item and base providers for the
 * OneDrive drive, and hands the run to a new `OneDriveBackupFeature`. The providers it creates are
 * disposed when the method ends. Access errors and `ResourceNotFound` service errors are logged,
 * recorded in the task state and leave the task paused; other exceptions propagate.
 */
using System.Collections.Immutable;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Http;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Http;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;

namespace JalveBex.Core.Office365.Features.OneDrive;


/// <summary>
/// The parameter keys are built with the force-full-backup parameter set to null.
/// </summary>
public sealed class OneDriveBackupTaskMetadata() : FeatureMetadata(
    new FeatureName("ONEDRIVE BACKUP"),
    "onedrive",
    true,
    new CustomParameterKeyRequestBuilder().SetForceFullBackup(null).Build().ToImmutableArray());

/// <summary>
/// Links this task to its metadata and to `Office365Service`.
/// </summary>
[Feature(typeof(OneDriveBackupTaskMetadata), typeof(Office365Service))]
public sealed class OneDriveBackupTask(
    Serilog.ILogger logger,
    DriveItemProvider.Factory driveItemProviderFactory,
    ProviderBase<Microsoft.Graph.DriveItem>.Factory providerBase,
    MSGraphProvider.GraphFactory graphFactory,
    Configuration configuration,
    TransferTimeHandler transferTimeHandler,
    FeatureHelper.Factory featureHelperFactory
    ) : IBackupTask
{
    /// <summary>
    /// Factories are kept instead of instances, so each run gets providers bound to its own task,
    /// user and configuration.
    /// </summary>
    private readonly DriveItemProvider.Factory _driveItemProviderFactory = driveItemProviderFactory;

    private readonly ProviderBase<Microsoft.Graph.DriveItem>.Factory _providerBaseFactory = providerBase;

    private readonly MSGraphProvider.GraphFactory _graphFactory = graphFactory;

    private readonly FeatureHelper.Factory _featureHelperFactory = featureHelperFactory;

    public Serilog.ILogger Logger { get; set; } = logger;

    private Configuration Configuration { get; } = configuration;
    
    private TransferTimeHandler TransferTimeHandler { get; } = transferTimeHandler;

    /// <summary>
    /// Nothing to release here; per-run resources are disposed by the `using` declarations in
    /// `ExecuteTaskAsync`.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return default;
    }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService,
        Configuration configuration,
        ErrorHandler errorHandler, 
        ITaskProgressSender taskProgressSender, Akka.Streams.ActorMaterializer actorMaterializer)
    {
        try
        {
            // A task that is not an `IUserCloudTask` becomes null and throws on the next line;
            // that exception is not caught below.
            var cloudTask = task as Core.Tasks.IUserCloudTask;
            ArgumentNullException.ThrowIfNull(cloudTask, "cloudTask");
            ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, "cloudTask.GraphConfig");

            var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);
            // Both the id and the email must be resolved from the task before the Graph lookup.
            var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);

            ArgumentNullException.ThrowIfNull(userId, "userId");
            ArgumentNullException.ThrowIfNull(userEmail, "userEmail");
            // From here on the Graph user's `Id` is passed to the providers, not the id resolved
            // from the task.
            var user = await graphProvider.GetUserByIdAsync(userId, userEmail!);

            using var stageProvider = featureHelper.GetStageProvider(task);
            // Each of these is disposed when the method returns, after the awaited feature run has
            // finished.
            using var driveItemProvider = _driveItemProviderFactory(Logger, graphProvider,
                errorHandler, cloudTask.GraphConfig, user.Id!, WellKnownDriveName.OneDrive);
            using var providerBase_ = _providerBaseFactory(Logger, graphProvider, cloudTask.GraphConfig, user.Id!, user.Mail, TransferTimeHandler, Configuration,
                featureHelper, task.AdditionalProperties, WellKnownDriveName.OneDrive);
            // The feature gets the constructor-injected `Configuration`, while the Graph provider
            // was built from the `configuration` argument.
            var oneDriveHandler = new OneDriveBackupFeature(Logger, driveItemProvider, cloudRestService, providerBase_,
                featureHelper, user, stageProvider,
                errorHandler, Configuration, TransferTimeHandler);
            await oneDriveHandler.ExecuteTaskAsync(cloudTask, cloudRestService, Configuration, errorHandler, taskProgressSender, actorMaterializer);
        }
        catch (OneDriveAccessException oneDriveAccessException)
        {
            Logger.Warning(oneDriveAccessException.Message);
            TaskStateHandler.HandleError(oneDriveAccessException, task.State);
            // Set after `HandleError`, so the task ends in `Pause` whatever state that call
            // leaves.
            task.State.StateType = TaskStateType.Pause;
        }
        catch (Microsoft.Graph.ServiceException serviceException) when (serviceException.IsMatch("ResourceNotFound"))
        {
            // Only service errors matching `ResourceNotFound` are handled here; other Graph errors
            // propagate to the caller.
            Logger.FatalWithSource(serviceException, "has thrown an exception", nameof(OneDriveBackupTask), nameof(ExecuteTaskAsync));
            TaskStateHandler.HandleError(serviceException, task.State);
            task.State.StateType = TaskStateType.Pause;
        }
        
    }
}
