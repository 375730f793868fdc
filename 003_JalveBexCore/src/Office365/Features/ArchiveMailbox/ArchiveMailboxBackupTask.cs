/*
 * Runs a backup of one user's Exchange archive mailbox. It checks a feature toggle, then builds a
 * helper, a legacy EWS provider and a Graph provider from the task's Graph configuration. It
 * confirms the archive root exists and looks up the user through Graph before handing off to
 * ArchiveMailboxBackup. An unreachable archive is logged and marks the task as errored instead of
 * propagating.
 */
using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.FeatureToggles;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using static JalveBex.Core.Office365.Providers.EWSProviderLegacy;
using static JalveBex.Core.Office365.Providers.MSGraphProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using ILogger = Serilog.ILogger;

namespace JalveBex.Core.Office365.Features.ArchiveMailbox;

[Feature(typeof(ArchiveMailboxBackupTaskMetadata), typeof(Office365Service))]
internal class ArchiveMailboxBackupTask : IFeature, IBackupTask
{
    private readonly EWSProviderLegacy.Factory _ewsProviderFactoryLegacy;
    private readonly FeatureHelper.Factory _featureHelperFactory;
    private readonly GraphFactory _graphFactory;
    private readonly IFeatureToggleManager _featureToggleManager;

    public ArchiveMailboxBackupTask(
        EWSProviderLegacy.Factory ewsProviderFactoryLegacy,
        FeatureHelper.Factory featureHelperFactory,
        GraphFactory graphFactory,
        IFeatureToggleManager featureToggleManager)
    {
        _ewsProviderFactoryLegacy = ewsProviderFactoryLegacy;
        _featureHelperFactory = featureHelperFactory;
        _graphFactory = graphFactory;
        _featureToggleManager = featureToggleManager;
    }

    /// <summary>
    /// Holds no resources of its own; the disposable objects it creates are disposed inside
    /// ExecuteTaskAsync.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Required, so it must be set when the task is constructed; it is passed to both provider
    /// factories.
    /// </summary>
    public required ILogger Logger { get; set; }

    public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService restService,
        Configuration configuration, ErrorHandler errorHandler, ITaskProgressSender taskProgressSender,
        ActorMaterializer actorMaterializer)
    {
        try
        {
            // When this toggle is on the task refuses to run, and since this exception is not the
            // one caught below, it propagates to the caller.
            if (_featureToggleManager.IsEnable(FeatureToggleId.ContextBackupCertificationEwsLegacy))
                throw new NotSupportedFeatureException("EXCHANGE ARCHIVE MAILBOX BACKUP");
            // Throws InvalidCastException for a task that is not a user task.
            var cloudTask = (IUserCloudTask)task;
            var email = cloudTask.UserEmail;
            var featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler,
                taskProgressSender, actorMaterializer);
            // The throw expressions fail fast with InvalidOperationException when GraphConfig or
            // the email is null, before any provider is built.
            var ewsProviderLegacy = _ewsProviderFactoryLegacy(Logger, configuration,
                                        cloudTask.GraphConfig ?? throw new InvalidOperationException("Missing GraphConfig"),
                                        email ?? throw new InvalidOperationException("Missing email"),
                                        featureHelper);
            using var graphProvider = _graphFactory(Logger, cloudTask.GraphConfig, configuration);
            // A null or empty archive root id means the archive cannot be reached; the resulting
            // exception is handled below rather than propagated.
            if (string.IsNullOrEmpty(await ewsProviderLegacy.GetArchiveRootIdAsync()))
                throw new MailboxArchiveAccessException(email);

            var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);
            ArgumentNullException.ThrowIfNull(userId);
            ArgumentNullException.ThrowIfNull(userEmail);
            // The result is discarded, but the call is awaited before the backup starts, so a
            // failure here stops the run early.
            await graphProvider.GetUserByIdAsync(userId, userEmail);

            using var stageProvider = featureHelper.GetStageProvider(task);
            using var backup = new ArchiveMailboxBackup(configuration, ewsProviderLegacy, restService, stageProvider, featureHelper);
            await backup.ExecuteTaskAsync(cloudTask, cloudTask.Options.ForceFullBackup);
            // Reached only if the backup finished without throwing, so a failed run records no
            // summary here.
            featureHelper.SetTaskSummary(cloudTask);
        }
        catch (MailboxArchiveAccessException e)
        {
            Logger.Warning(e.Message);
            // StateType is set to error after HandleError, so the task ends in error whatever
            // state that call left.
            TaskStateHandler.HandleError(e, task.State);
            task.State.StateType = TaskStateType.error;
        }
    }
}
