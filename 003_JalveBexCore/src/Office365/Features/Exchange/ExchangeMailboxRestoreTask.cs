/*
 * Runs a restore of one user's Exchange mailbox. The metadata class registers the feature name and
 * the request parameters it accepts. ExecuteTaskAsync resolves the target user through Microsoft
 * Graph, builds providers bound to that user and the task, and passes them to
 * ExchangeMailboxRestoreFeature, which does the restore. Providers opened with using are disposed
 * when the method's scopes end, after the feature has finished.
 */
using Akka.Streams;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.Metadata;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Exchange;

public sealed class ExchangeMailboxRestoreTaskMetadata : FeatureMetadata
{
    /// <summary>
    /// The accepted parameter keys come from the builder chain: path, deleted, destination mail,
    /// exclude, include, overwrite and point in time, stored as an immutable array.
    /// </summary>
    public ExchangeMailboxRestoreTaskMetadata() : base(new FeatureName("EXCHANGE MAILBOX RESTORE"),
        "mailbox", true, 
        new CustomParameterKeyRequestBuilder().SetPath().SetDeleted().SetDestinationAccountMail()
            .SetExcludeFromRestore().SetIncludeInRestore().SetOverwrite().SetPointInTime().Build().ToImmutableArray())
    {
    }
}

[Feature(typeof(ExchangeMailboxRestoreTaskMetadata), typeof(Services.Office365Service))]
public sealed class ExchangeMailboxRestoreTask : IFeature, IFeature<ICloudTask>, IAsyncDisposable
{
    /// <summary>
    /// The task holds factories rather than providers, so each ExecuteTaskAsync call builds
    /// providers from that task's Graph configuration and destination account.
    /// </summary>
    private readonly MessageProvider.Factory _messageProviderFactory;
    private readonly ContactProvider.Factory _contactProviderFactory;
    private readonly EventProvider.Factory _eventProviderFactory;
    private readonly EWSProviderLegacy.Factory _ewsProviderFactoryLegacy;
    private readonly ProviderBase.Factory<MailFolder> _providerBaseFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly IFeatureToggleManager _featureToggleManager;

    public ExchangeMailboxRestoreTask(ILogger logger, MessageProvider.Factory messageProviderFactory,
        ContactProvider.Factory contactProviderFactory, EventProvider.Factory eventProviderFactory,
        EWSProviderLegacy.Factory ewsProviderFactoryLegacy, ProviderBase.Factory<MailFolder> providerBase,
        MSGraphProvider.GraphFactory graphFactory, Configuration configuration, TransferTimeHandler transferTimeHandler,
        FeatureHelper.Factory featureHelperFactory, IFeatureToggleManager featureToggleManager)
    {
        Logger = logger;
        _messageProviderFactory = messageProviderFactory;
        _contactProviderFactory = contactProviderFactory;
        _eventProviderFactory = eventProviderFactory;
        _ewsProviderFactoryLegacy = ewsProviderFactoryLegacy;
        _providerBaseFactory = providerBase;
        _graphFactory = graphFactory;
        Configuration = configuration;
        TransferTimeHandler = transferTimeHandler;
        _featureHelperFactory = featureHelperFactory;
        _featureToggleManager = featureToggleManager;
    }

    public ILogger Logger { get; set; }
    private Configuration Configuration { get; }
    private TransferTimeHandler TransferTimeHandler { get; }

    /// <summary>
    /// There is nothing to release here, because every provider is created and disposed inside
    /// ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The Graph provider is built from the configuration parameter, while the other providers and
    /// the feature get the Configuration captured by the constructor.
    /// </summary>
    public async Task ExecuteTaskAsync(ICloudTask cloudTask, IPublicCloudRestService cloudRestService,
        Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        // A task that is not an IUserCloudTask casts to null, and ThrowIfNull then throws
        // ArgumentNullException naming userCloudTask.
        IUserCloudTask userCloudTask = cloudTask as IUserCloudTask;
        ArgumentNullException.ThrowIfNull(userCloudTask, nameof(userCloudTask));
        // The Graph configuration must be present before the Graph provider and the later
        // providers can be built.
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);
        using IMSGraphProvider graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration, default);
        (string userId, string userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(userCloudTask);

        // Both the id and the email resolved from the task must be non-null before the user
        // lookup.
        ArgumentNullException.ThrowIfNull(userId, nameof(userId));
        ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));
        User? destinationAccount = await graphProvider.GetUserByIdAsync(userId, userEmail);
        // If Graph returns no user, the method returns without restoring, logging or throwing.
        if (destinationAccount != null)
        {
            using IMessageProvider messageProvider = _messageProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
            // This single helper carries the task guid, feature id, error handler and progress
            // sender. The EWS and folder providers, the stage provider and the feature all share
            // it.
            FeatureHelper featureHelper = _featureHelperFactory(cloudTask.Guid, cloudTask.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            // The EWS provider addresses the mailbox by the Mail value Graph returned, not by the
            // email resolved from the task.
            IEWSProviderLegacy ewsProviderLegacy = _ewsProviderFactoryLegacy(Logger, Configuration, cloudTask.GraphConfig, destinationAccount.Mail, featureHelper);
            using var eventProvider = _eventProviderFactory(Logger, graphProvider, TransferTimeHandler,
                Configuration, cloudTask.AdditionalProperties);
            using var contactProvider = _contactProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
            using IProviderBase<MailFolder> providerBase = _providerBaseFactory(Logger, graphProvider,
                cloudTask.GraphConfig, destinationAccount.Id, destinationAccount.Mail, TransferTimeHandler,
                Configuration, featureHelper, cloudTask.AdditionalProperties,
                WellKnownDriveName.None);
            // The metadata provider is built directly and is not disposed in this method.
            MessageMetadataProvider metadataProvider = new(Logger, Configuration, graphProvider);
            using IStageProvider stageProvider = featureHelper.GetStageProvider(userCloudTask);
            // The import/export provider wraps the same Graph provider, so it is only valid until
            // that provider is disposed when the method ends.
            Providers.ExchangeOnlineImportExportProvider exchangeGraphProvider = new(graphProvider!, Logger);
            // Initialization for this user must finish before the feature uses the provider. It
            // observes the task's cancellation token, so a cancel stops it before the restore
            // begins.
            await exchangeGraphProvider.InitializeAsync(userId, userCloudTask.CancellationSource.Token);
            // The restore runs while every provider above is still in scope. Exceptions from the
            // feature are not caught here and reach the caller.
            await new ExchangeMailboxRestoreFeature(Logger, cloudRestService, messageProvider, exchangeGraphProvider,
                ewsProviderLegacy, providerBase, destinationAccount, errorHandler, Configuration, TransferTimeHandler,
                metadataProvider, featureHelper, stageProvider, _featureToggleManager)
                .ExecuteTaskAsync(cloudTask, cloudRestService, Configuration, errorHandler, taskProgressSender, actorMaterializer);
        }
    }
}
