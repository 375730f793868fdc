/*
 * Registers the OneDrive backup feature and runs it for one user. OneDriveBackupTask receives
 * factories by injection. For each task it builds a feature helper, a Graph provider, the user
 * lookup, a stage provider, a drive item provider and a provider base, then hands them to
 * OneDriveBackupFeature. The per-run providers are disposed when the call ends, and two known
 * failure kinds become a Failed task state instead of propagating.
 */
using System.Collections.Immutable;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;

namespace JalveBex.Core.Office365.Features.OneDrive;

/// <summary>
/// Feature metadata holds the display name, the "onedrive" key, a flag passed to the base, and a
/// parameter list built with SetForceFullBackup.
/// </summary>
public sealed class OneDriveBackupTaskMetadata : FeatureMetadata
{
    public OneDriveBackupTaskMetadata()
        : base(new FeatureName("ONEDRIVE BACKUP"), "onedrive", true,
            new CustomParameterKeyRequestBuilder().SetForceFullBackup().Build().ToImmutableArray()) { }
}

/// <summary>
/// The Feature attribute ties this task to its metadata and to Office365Service.
/// </summary>
[Feature(typeof(OneDriveBackupTaskMetadata), typeof(Services.Office365Service))]
public sealed class OneDriveBackupTask : IFeature, IBackupTask
{
    /// <summary>
    /// Factories are kept rather than instances, since the objects they make depend on the task's
    /// GraphConfig and user and are built on each run.
    /// </summary>
    private readonly DriveItemProvider.Factory _driveItemProviderFactory;
    private readonly ProviderBase.Factory<DriveItem> _providerBaseFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;

    public OneDriveBackupTask(ILogger logger,
        DriveItemProvider.Factory driveItemProviderFactory,
        ProviderBase.Factory<DriveItem> providerBase,
        MSGraphProvider.GraphFactory graphFactory,
        JalveBex.Core.DTO.Configuration configuration,
        TransferTimeHandler transferTimeHandler,
        FeatureHelper.Factory featureHelperFactory)
    {
        Logger = logger;
        _driveItemProviderFactory = driveItemProviderFactory;
        _providerBaseFactory = providerBase;
        _graphFactory = graphFactory;
        Configuration = configuration;
        TransferTimeHandler = transferTimeHandler;
        _featureHelperFactory = featureHelperFactory;
    }


    /// <summary>
    /// The class holds nothing that needs disposing; per-run providers are released by their using
    /// declarations in ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return default;
    }

    public ILogger Logger { get; set; }
    private JalveBex.Core.DTO.Configuration Configuration { get; }

    private TransferTimeHandler TransferTimeHandler { get; }

    /// <summary>
    /// Requires an IUserCloudTask with a GraphConfig and a user id and email. A null there throws
    /// ArgumentNullException, which no catch here handles, so it reaches the caller. The
    /// configuration argument goes only to the Graph factory, while the provider base and the
    /// feature get the injected Configuration.
    /// </summary>
    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService,
        JalveBex.Core.DTO.Configuration configuration, ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender, Akka.Streams.ActorMaterializer actorMaterializer)
    {
        try
        {
            var cloudTask = task as IUserCloudTask;
            ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
            ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
            var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);
            var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);
            ArgumentNullException.ThrowIfNull(userId, nameof(userId));
            ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));
            // The drive and provider-base factories get user.Id and user.Mail from this Graph
            // response, not the ids read from the task.
            var user = await graphProvider.GetUserByIdAsync(userId, userEmail);
            using var stageProvider = featureHelper.GetStageProvider(task);
            using var driveItemProvider = _driveItemProviderFactory(Logger, graphProvider, errorHandler,
                cloudTask.GraphConfig, user.Id,
                DTO.Exchange.Enum.WellKnownDriveName.OneDrive);
            using var providerBase = _providerBaseFactory(Logger, graphProvider, cloudTask.GraphConfig,
                user.Id, user.Mail, TransferTimeHandler, Configuration, featureHelper,
                task.AdditionalProperties,
                DTO.Exchange.Enum.WellKnownDriveName.OneDrive);
            var backupFeature = new OneDriveBackupFeature(Logger, driveItemProvider, cloudRestService, providerBase,
                featureHelper,
                user, stageProvider, errorHandler, Configuration, TransferTimeHandler);
            await backupFeature.ExecuteTaskAsync(cloudTask, cloudRestService, Configuration, errorHandler, taskProgressSender,
                actorMaterializer);
        }
        catch (OneDriveAccessException e)
        {
            Logger.Warning(e.Message);
            // State is set to Failed after HandleError, so the task ends Failed whatever
            // HandleError set.
            TaskStateHandler.HandleError(e, task.State);
            task.State.StateType = TaskStateType.Failed;
        }
        catch (ServiceException e) when (e.IsMatch("ResourceNotFound"))
        {
            Logger.FatalWithSource(e, "has thrown an exception", nameof(OneDriveBackupTask), nameof(ExecuteTaskAsync));
            TaskStateHandler.HandleError(e, task.State);
            task.State.StateType = TaskStateType.Failed;
        }
    }
}
