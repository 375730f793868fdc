/*
 * Declares and runs the OneDrive restore feature. The metadata class registers the feature name,
 * its "onedrive" key and the custom parameters a restore accepts. The task gets factories by
 * injection. ExecuteTaskAsync builds per-run objects in this order: a Graph provider from the
 * task's GraphConfig, the destination user, the OneDrive, event and contact providers, a feature
 * helper, a SharePoint context and provider, a DriveItem provider and a stage provider. It then
 * hands all of them to OneDriveRestoreFeature. The using declarations dispose these objects once
 * that feature finishes.
 */
using Akka.Streams;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using System;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.OneDrive;

/// <summary>
/// Registration details of our OneDrive restore task.
/// </summary>
public sealed class OneDriveRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// The builder chain fixes which restore options can be sent with this task: deleted items,
    /// destination mail, include and exclude filters, overwrite, path and point in time.
    /// </summary>
    public OneDriveRestoreTaskMetadata() : base(
        new FeatureName("ONEDRIVE RESTORE"),
        "onedrive",
        true,
        customParameters: System.Collections.Immutable.ImmutableArray.ToImmutableArray(
                new JalveBex.Core.Infrastructure.Builders.CustomParameterKeyRequestBuilder()
                    .SetDeleted()
                    .SetDestinationAccountMail()
                    .SetExcludeFromRestore()
                    .SetIncludeInRestore()
                    .SetOverwrite()
                    .SetPath()
                    .SetPointInTime()
                    .Build()))
    {
    }
}

/// <summary>
/// OneDrive restore task. Restore a users OneDrive data.
/// </summary>
[Feature(typeof(OneDriveRestoreTaskMetadata), typeof(Services.Office365Service))]
public sealed class OneDriveRestoreTask : IFeature, IFeature<ICloudTask>
{
    /// <summary>
    /// Factories are kept instead of providers, so each run builds providers bound to its own Graph
    /// client and logger. Only the upload session handler is one instance reused by every run of
    /// this object.
    /// </summary>
    private readonly OneDriveProvider.Factory _oneDriveProviderFactory;
    private readonly OneDriveUploadSessionHandler _uploadSessionHandler;
    private readonly ContactProvider.Factory _contactProviderFactory;
    private readonly EventProvider.Factory _eventProviderFactory;
    private readonly ProviderBase.Factory<DriveItem> _providerBaseFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly SharePointContext.CreateSharePointContextFactoryAsync _createSharePointContextFactory;
    private readonly Providers.SharePointProvider.SharePointProvider.Factory _sharePointProviderFactory;

    public OneDriveRestoreTask(
        ILogger logger,
        SharePointContext.CreateSharePointContextFactoryAsync createSharePointContextFactory,
        Providers.SharePointProvider.SharePointProvider.Factory sharePointProviderFactory,
        OneDriveProvider.Factory oneDriveProviderFactory,
        OneDriveUploadSessionHandler uploadSessionHandler,
        ContactProvider.Factory contactProviderFactory,
        EventProvider.Factory eventProviderFactory,
        ProviderBase.Factory<DriveItem> providerBase,
        FeatureHelper.Factory featureHelperFactory,
        MSGraphProvider.GraphFactory graphFactory,
        Configuration configuration,
        TransferTimeHandler transferTimeHandler)
    {
        // Logger has a public setter. Providers read whatever it holds when ExecuteTaskAsync runs,
        // not the value given here.
        Logger = logger;
        _oneDriveProviderFactory = oneDriveProviderFactory;
        _uploadSessionHandler = uploadSessionHandler;
        _contactProviderFactory = contactProviderFactory;
        _eventProviderFactory = eventProviderFactory;
        _providerBaseFactory = providerBase;
        _featureHelperFactory = featureHelperFactory;
        _graphFactory = graphFactory;
        // This injected Configuration feeds the event, contact and DriveItem providers and the
        // feature. The configuration parameter of ExecuteTaskAsync is used only for the Graph
        // provider.
        Configuration = configuration;
        TransferTimeHandler = transferTimeHandler;
        _sharePointProviderFactory = sharePointProviderFactory;
        _createSharePointContextFactory = createSharePointContextFactory;
    }

    public ILogger Logger { get; set; }

    private Configuration Configuration { get; }

    private TransferTimeHandler TransferTimeHandler { get; }

    /// <summary>
    /// The task holds nothing disposable itself, because per-run objects are disposed inside
    /// ExecuteTaskAsync.
    /// </summary>
    public System.Threading.Tasks.ValueTask DisposeAsync()
    {
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }

    /// <summary>
    /// Performs a OneDrive restore.
    /// </summary>
    /// <param name="cloudTask">The task with relevant configuration for restore.</param>
    /// <param name="cloudRestService">Service for rest client.</param>
    /// <param name="configuration">Configuration for handler and client.</param>
    /// <param name="errorHandler">Handler for various error logging which pertains to the core's state.</param>
    /// <param name="taskProgressSender">Sender for messages pertaining to the overall progress of the current task.</param>
    /// <param name="actorMaterializer">For managing materializing flows.</param>
    public async Task ExecuteTaskAsync(
        ICloudTask cloudTask,
        IPublicCloudRestService cloudRestService,
        Configuration configuration,
        ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        // GraphConfig is checked before the cast. A task that is not an IUserCloudTask then fails
        // with InvalidCastException.
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
        var userCloudTask = (IUserCloudTask)cloudTask;
        using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);
        var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(userCloudTask);
        ArgumentNullException.ThrowIfNull(userId, nameof(userId));
        ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));
        // The destination account comes from Graph using the task's id and email. Its Id and Mail,
        // not the raw task values, are what the DriveItem provider receives.
        var destinationAccount = await graphProvider.GetUserByIdAsync(userId, userEmail);

        using var oneDriveProvider = _oneDriveProviderFactory(Logger, graphProvider);
        using var eventProvider = _eventProviderFactory(Logger, graphProvider, TransferTimeHandler, Configuration, cloudTask.AdditionalProperties);
        using var contactProvider = _contactProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
        var featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);

        // This is awaited and disposed asynchronously. It is built with the task's cancellation
        // token, so cancelling the task also cancels context creation.
        await using var sharePointContext = await _createSharePointContextFactory(
            null,
            Logger,
            graphProvider.GraphClient,
            cloudTask.GraphConfig,
            cloudTask.CancellationSource.Token);

        // This provider is not in a using declaration. It takes the feature helper's logger and
        // error handler instead of the task Logger.
        var sharePointProvider = _sharePointProviderFactory(sharePointContext, featureHelper.Logger, graphProvider, featureHelper.ErrorHandler);

        using var providerBase = _providerBaseFactory(
            Logger,
            graphProvider,
            cloudTask.GraphConfig,
            destinationAccount.Id,
            destinationAccount.Mail,
            TransferTimeHandler,
            Configuration,
            featureHelper,
            cloudTask.AdditionalProperties,
            Office365.DTO.Exchange.Enum.WellKnownDriveName.None);

        // The stage provider is obtained per user task from the feature helper and disposed with
        // the other per-run objects.
        using var stageProvider = featureHelper.GetStageProvider(userCloudTask);

        // The feature is awaited directly, so every using-scoped provider above stays alive until
        // the restore completes. The REST service and Configuration are passed both to its
        // constructor and to its ExecuteTaskAsync.
        await new OneDriveRestoreFeature(Logger, cloudRestService, oneDriveProvider, providerBase, _uploadSessionHandler, featureHelper, destinationAccount, errorHandler, Configuration, TransferTimeHandler, stageProvider, sharePointProvider).ExecuteTaskAsync(
            cloudTask,
            cloudRestService,
            Configuration,
            errorHandler,
            taskProgressSender,
            actorMaterializer);
    }
}
