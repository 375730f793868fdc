/*
 * Backs up one user's Exchange mailbox. It builds the per-task Graph, folder, message, stage,
 * legacy EWS and import/export providers and hands them to ExchangeMailboxBackupFeature, which
 * runs the backup itself. The constructor only stores injected factories and services, and
 * ExecuteTaskAsync resolves everything in order: validate the task, create the helper and Graph
 * provider, look up the user, then build the providers that need that user. Providers declared
 * with using are disposed when ExecuteTaskAsync returns, after the feature has finished.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.ProviderBase;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using Microsoft.Graph;
using System;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features.Exchange;

[Feature(typeof(ExchangeMailboxBackupTaskMetadata), typeof(Services.Office365Service))]
public sealed class ExchangeMailboxBackupTask : IFeature, IBackupTask
{
    /// <summary>
    /// Factories are held instead of providers so that each run builds providers bound to its own
    /// task, Graph configuration and user.
    /// </summary>
    private readonly ProviderBase.Factory<MailFolder> _providerBaseFactory;
    private readonly MessageProvider.Factory _messageProviderFactory;
    private readonly MSGraphProvider.GraphFactory _graphFactory;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly EWSProviderLegacy.Factory _ewsProviderFactoryLegacy;
    private readonly IFeatureToggleManager _featureToggleManager;


    public ExchangeMailboxBackupTask(Serilog.ILogger logger,
                                     ProviderBase.Factory<MailFolder> providerBase,
                                     MessageProvider.Factory messageProviderFactory,
                                     MSGraphProvider.GraphFactory graphFactory,
                                     Configuration configuration,
                                     Office365.Infrastructure.Handlers.TransferTimeHandler transferTimeHandler,
                                     FeatureHelper.Factory featureHelperFactory,
                                     EWSProviderLegacy.Factory ewsProviderFactoryLegacy,
                                     IFeatureToggleManager featureToggleManager)
    {
        Logger = logger;
        _providerBaseFactory = providerBase;
        _messageProviderFactory = messageProviderFactory;
        _graphFactory = graphFactory;
        Configuration = configuration;
        TransferTimeHandler = transferTimeHandler;
        _featureHelperFactory = featureHelperFactory;
        _ewsProviderFactoryLegacy = ewsProviderFactoryLegacy;
        _featureToggleManager = featureToggleManager;
    }

    public Serilog.ILogger Logger { get; set; }
    private Configuration Configuration { get; }
    private Office365.Infrastructure.Handlers.TransferTimeHandler TransferTimeHandler { get; }

    /// <summary>
    /// Completes at once because no provider outlives a run; each run disposes its own providers
    /// inside ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return default;
    }

    public async Task ExecuteTaskAsync(Tasks.ICloudTask task, IPublicCloudRestService cloudRestService, Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, Akka.Streams.ActorMaterializer actorMaterializer)
    {

        // Only user tasks are accepted. Any other task type, and a null task, throws
        // ArgumentNullException naming cloudTask.
        if (task is not Tasks.IUserCloudTask cloudTask)
        {
            throw new ArgumentNullException(nameof(cloudTask));
        }

        // The Graph provider, the folder provider and the EWS provider are all built from this
        // configuration.
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig);

        // Keyed by the task's Guid and FeatureId, the helper supplies the stage provider below and
        // is shared with the providers and the feature.
        FeatureHelper featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler: errorHandler, taskProgressSender: taskProgressSender, actorMaterializer);

        using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);

        (string? userId, string? userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);

        // The user lookup below needs both values.
        ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));
        ArgumentNullException.ThrowIfNull(userId, nameof(userId));


        // The code below dereferences this result and its Id and Mail without checks, so the
        // lookup is expected to return a user that has both.
        User? sourceAccount = await graphProvider.GetUserByIdAsync(userId, userEmail);

        using var stageProvider = featureHelper.GetStageProvider(task);

        // This provider is scoped to the resolved user's id and mail address, and
        // WellKnownDriveName.None means it is not bound to any drive.
        using var providerBase = _providerBaseFactory(Logger, graphProvider, cloudTask.GraphConfig, sourceAccount!.Id!, sourceAccount.Mail!, TransferTimeHandler, Configuration, featureHelper,
                                                                                                                  cloudTask.AdditionalProperties, driveName: WellKnownDriveName.None); 
        using var messageProvider = _messageProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);

        // This provider is not in a using declaration, so this method does not dispose it.
        IEWSProviderLegacy ewsProviderLegacy = _ewsProviderFactoryLegacy(Logger, Configuration, cloudTask.GraphConfig, sourceAccount.Mail, featureHelper);

        // Create ExchangeOnlineImportExportProvider
        var exchangeGraphProvider = new ExchangeOnlineImportExportProvider(graphProvider, Logger);
        // Initialization must finish before the provider reaches the feature, and it can be
        // cancelled through the task's token.
        await exchangeGraphProvider.InitializeAsync(userId, task.CancellationSource.Token);

        // The configuration parameter is used only for the Graph provider; the feature and the
        // other providers get the Configuration injected in the constructor.
        await new ExchangeMailboxBackupFeature(Logger, cloudRestService, providerBase, messageProvider, featureHelper, sourceAccount, stageProvider, errorHandler, Configuration, TransferTimeHandler, ewsProviderLegacy, _featureToggleManager, exchangeGraphProvider)
                   .ExecuteTaskAsync(cloudTask, cloudRestService, Configuration, errorHandler, taskProgressSender, actorMaterializer);
    }
}
