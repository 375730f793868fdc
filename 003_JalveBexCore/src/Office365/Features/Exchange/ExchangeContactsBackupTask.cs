/*
 * Backs up one user's Exchange contacts in two stages. First it saves the contact lists through an
 * EWS provider, then it saves the contacts through Graph-based providers. The task must be an
 * IUserCloudTask with a GraphConfig. One feature helper and one stage provider are created for the
 * whole run and shared by both stages. The contact lists are finished before the contacts start.
 */
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange;

/// <summary>
/// Pairs this task with its metadata class and with Office365Service.
/// </summary>
[Feature(typeof(ExchangeContactsBackupTaskMetadata), typeof(Office365Service))]
public sealed class ExchangeContactsBackupTask(
    ILogger logger,
    ContactProvider.Factory contactProviderFactory,
    ProviderBase.Factory<ContactFolder> providerBase,
    MSGraphProvider.GraphFactory graphFactory,
    JalveBex.Core.DTO.Configuration configuration,
    TransferTimeHandler transferTimeHandler,
    FeatureHelper.Factory featureHelperFactory,
    EWSProvider.Factory ewsProviderFactory)
    : IFeature, IBackupTask
{
    /// <summary>
    /// Passed to the Graph factory as its limit on concurrent requests.
    /// </summary>
    private const int MaxRunningRequests = 5;
    public ILogger Logger { get; set; } = logger;
    private JalveBex.Core.DTO.Configuration Configuration { get; } = configuration;
    private TransferTimeHandler TransferTimeHandler { get; } = transferTimeHandler;

    public ValueTask DisposeAsync() => default;
    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService,
        JalveBex.Core.DTO.Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender,
        Akka.Streams.ActorMaterializer actorMaterializer)
    {
        // Built once per run and shared by the EWS provider, the stage provider and both features,
        // so they all report through the same error handler and progress sender.
        var featureHelper = featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSender,
            actorMaterializer);
        // The cast gives null for any task that is not a user task, so the next check throws
        // ArgumentNullException in that case.
        var cloudTask = task as IUserCloudTask;
        ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
        ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));
        var userEmail = cloudTask.UserEmail;
        // The EWS provider and the Graph provider get the configuration parameter, while the
        // contact provider and the contacts feature below get the Configuration injected through
        // the constructor.
        var ewsProvider = ewsProviderFactory(Logger, configuration, cloudTask.GraphConfig, userEmail, featureHelper);
        using var graphProvider =
            graphFactory(Logger, cloudTask.GraphConfig, configuration, MaxRunningRequests);
        // The Graph lookup uses this resolved id and email, not the UserEmail used for EWS above,
        // and both must be non-null.
        var (userId, userEmail2) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);
        ArgumentNullException.ThrowIfNull(userId, nameof(userId));
        ArgumentNullException.ThrowIfNull(userEmail2, "userEmail");
        var sourceAccount = await graphProvider.GetUserByIdAsync(userId, userEmail2);
        // These using declarations are disposed in reverse order when the method ends, after both
        // backup stages are done.
        using var stageProvider = featureHelper.GetStageProvider(task);
        using var contactProvider = contactProviderFactory(Logger, TransferTimeHandler, Configuration, graphProvider);
        // The source account's Id and Mail found above tell the provider which mailbox to read.
        using var provider = providerBase(Logger, graphProvider, cloudTask.GraphConfig, sourceAccount.Id,
            sourceAccount.Mail, TransferTimeHandler, Configuration, featureHelper, cloudTask.AdditionalProperties);
        var listFeature = new ExchangeContactListsBackupFeature(ewsProvider, featureHelper, stageProvider,
            cloudRestService);
        // This is awaited first, so the list stage finishes before the contacts stage uses the
        // same stage provider.
        await listFeature.BackupAsync(task);
        await new ExchangeContactsBackupFeature(Logger, cloudRestService, contactProvider, provider, featureHelper,
            sourceAccount, stageProvider, errorHandler, Configuration, TransferTimeHandler).ExecuteTaskAsync(
                cloudTask, cloudRestService, Configuration, errorHandler, taskProgressSender, actorMaterializer);
    }
}
