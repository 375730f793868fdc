/*
 * Sets up and runs an Exchange calendars backup for one user. The metadata class registers the
 * feature's name, its "calendars" key and a force-full-backup custom parameter. ExecuteTaskAsync
 * requires a user cloud task with Graph settings and looks the user up through Graph. It then
 * builds the stage, event, attachment and calendar providers around that one Graph provider and
 * hands them all to ExchangeCalendarsBackupFeature, which performs the backup. Every provider is
 * created for a single call and disposed when that call ends.
 */
using System.Collections.Immutable;
using Akka.Streams;
using JalveBex.Core.Enums;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
// ReSharper disable UnusedType.Global
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable InconsistentNaming

namespace JalveBex.Core.Office365.Features.Exchange;

/// <summary>
/// Feature description read through the Feature attribute below. The only custom parameter key it
/// declares is the one added by SetForceFullBackup.
/// </summary>
public sealed class ExchangeCalendarsBackupTaskMetadata :
    FeatureMetadata
{
    public ExchangeCalendarsBackupTaskMetadata()
        : base(
            new FeatureName("EXCHANGE CALENDARS BACKUP"),
            "calendars",
            true,
            new CustomParameterKeyRequestBuilder()
                .SetForceFullBackup()
                .Build().ToImmutableArray())
    {
    }
}

/// <summary>
/// Links this task to its metadata and to Office365Service.
/// </summary>
[Feature(typeof(ExchangeCalendarsBackupTaskMetadata),
    typeof(Core.Office365.Services.Office365Service))]
public sealed class ExchangeCalendarsBackupTask :
    IFeature,
    IFeature<ICloudTask>
{
    /// <summary>
    /// The factories are held instead of providers, so each ExecuteTaskAsync call builds a fresh
    /// set that it disposes itself.
    /// </summary>
    private readonly AttachmentProvider.Factory _attachmentProviderFactory;
    private readonly EventProvider.Factory _eventProviderFactory;
    private readonly ProviderBase.Factory<Calendar> _providerBaseFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;

    public ExchangeCalendarsBackupTask(
        ILogger logger,
        AttachmentProvider.Factory attachmentProviderFactory,
        EventProvider.Factory eventProviderFactory,
        ProviderBase.Factory<Calendar> providerBase,
        MSGraphProvider.GraphFactory graphFactory,
        Core.DTO.Configuration configuration,
        Office365.Infrastructure.Handlers.TransferTimeHandler transferTimeHandler,
        FeatureHelper.Factory featureHelperFactory)
    {
        Logger = logger;
        _attachmentProviderFactory = attachmentProviderFactory;
        _eventProviderFactory = eventProviderFactory;
        _providerBaseFactory = providerBase;
        _graphFactory = graphFactory;
        Configuration = configuration;
        TransferTimeHandler = transferTimeHandler;
        _featureHelperFactory = featureHelperFactory;
    }

    public ILogger Logger { get; set; }
    private Core.DTO.Configuration Configuration { get; }
    private Office365.Infrastructure.Handlers.TransferTimeHandler TransferTimeHandler { get; }

    /// <summary>
    /// Nothing to release here, because every disposable provider is scoped to a single
    /// ExecuteTaskAsync call.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return default;
    }

    public async Task ExecuteTaskAsync(
        ICloudTask task,
        Core.Services.Api.IPublicCloudRestService cloudRestService,
        Core.DTO.Configuration configuration,
        Core.Office365.Infrastructure.Handlers.ErrorHandler errorHandler,
        Core.Infrastructure.Diagnostics.ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        // The as-cast gives null for any task that is not a user task, so the null check turns a
        // wrong task type into an ArgumentNullException.
        var cloudTask = task as IUserCloudTask;
        ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);

        FeatureHelper featureHelper = _featureHelperFactory.Invoke(
            cloudTask.Guid,
            cloudTask.FeatureId,
            errorHandler,
            taskProgressSender,
            actorMaterializer);

        // This one Graph provider is shared by the event, attachment and calendar providers and by
        // the feature. It is disposed when the method returns.
        using var graphProvider = _graphFactory.Invoke(Logger, cloudTask.GraphConfig, configuration);

        // Both the id and the email must be present; the email is also passed to the user lookup
        // and the calendar provider.
        var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);
        ArgumentNullException.ThrowIfNull(userId, nameof(userId));
        ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

        var user = await graphProvider.GetUserByIdAsync(userId, userEmail);

        // The stage provider comes from the FeatureHelper built above, so it carries that helper's
        // task Guid and feature id.
        using var stageProvider = featureHelper.GetStageProvider(task);
        using var eventProvider = _eventProviderFactory.Invoke(
            Logger,
            graphProvider,
            TransferTimeHandler,
            Configuration,
            task.AdditionalProperties);
        using var attachmentProvider = _attachmentProviderFactory.Invoke(
            Logger,
            TransferTimeHandler,
            graphProvider);
        // Gets the id from the fetched Graph user rather than the id read from the task.
        using var providerBase = _providerBaseFactory.Invoke(
            Logger,
            graphProvider,
            cloudTask.GraphConfig,
            user.Id,
            userEmail,
            TransferTimeHandler,
            Configuration,
            featureHelper,
            cloudTask.AdditionalProperties);

        var backupTask = new ExchangeCalendarsBackupFeature(
            Logger,
            cloudRestService,
            eventProvider,
            attachmentProvider,
            providerBase,
            featureHelper,
            user,
            stageProvider,
            graphProvider,
            errorHandler,
            Configuration,
            TransferTimeHandler);

        // Awaiting keeps the using-scoped providers alive until the backup finishes. Without the
        // await they would be disposed while the feature still uses them.
        await backupTask.ExecuteTaskAsync(cloudTask, cloudRestService, Configuration, errorHandler,
            taskProgressSender,
            actorMaterializer);
    }
}
