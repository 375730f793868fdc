/*
 * Runs an archive-mailbox restore for one user task. It builds a feature helper, resolves the
 * user's id and email, loads the user through a Graph provider, opens a stage provider, and hands
 * an EWS provider bound to the user's mail address to ArchiveMailboxRestore, then writes the task
 * summary. The Graph and stage providers are disposed when the method returns.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Features.ArchiveMailbox
{
    [Feature(typeof(ArchiveMailboxRestoreFeatureMetadata), typeof(Office365Service))]
    internal class ArchiveMailboxRestoreTask : IFeature, IFeature<ICloudTask>
    {
        public required ILogger Logger { get; set; }

        private readonly EWSProvider.Factory _ewsProviderFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory;
        private readonly MSGraphProvider.GraphFactory _graphFactory;

        public ArchiveMailboxRestoreTask(
            EWSProvider.Factory ewsProviderFactory,
            FeatureHelper.Factory featureHelperFactory,
            MSGraphProvider.GraphFactory graphFactory)
        {
            _ewsProviderFactory = ewsProviderFactory;
            _featureHelperFactory = featureHelperFactory;
            _graphFactory = graphFactory;
        }

        /// <summary>
        /// Nothing to release here: the providers are created and disposed inside ExecuteTaskAsync.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
        }

        public async Task ExecuteTaskAsync(
            ICloudTask task,
            IPublicCloudRestService cloudRestService,
            Configuration configuration,
            ErrorHandler errorHandler,
            ITaskProgressSender taskProgressSender,
            Akka.Streams.ActorMaterializer actorMaterializer)
        {
            var featureHelper = _featureHelperFactory(task.Guid, task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            // Direct cast, so a task that is not an IUserCloudTask throws InvalidCastException
            // here.
            var userCloudTask = (IUserCloudTask)task;
            (var userId, var userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(userCloudTask);

            // Both checks run before any provider is built, so a task without a resolvable user
            // stops with ArgumentNullException.
            ArgumentNullException.ThrowIfNull(userId);
            ArgumentNullException.ThrowIfNull(userEmail);

            using var graphProvider = _graphFactory(Logger, userCloudTask.GraphConfig, configuration, null);
            var user = await graphProvider.GetUserByIdAsync(userId, userEmail);

            using var stageProvider = featureHelper.GetStageProvider(userCloudTask);

            // EWS is bound to the address Graph returns in user.Mail rather than the email taken
            // from the task; a null GraphConfig throws InvalidOperationException at this point.
            var archiveMailboxRestore = new ArchiveMailboxRestore(
                _ewsProviderFactory(Logger, configuration,
                    userCloudTask.GraphConfig ?? throw new InvalidOperationException("Missing GraphConfig"),
                    user.Mail, featureHelper),
                cloudRestService,
                featureHelper,
                stageProvider);

            await archiveMailboxRestore.ExecuteTaskAsync(userCloudTask);

            // Runs only if the restore returns normally, so a failed restore leaves no summary
            // from this method.
            featureHelper.SetTaskSummary(userCloudTask, this is IBackupTask, false);
        }
    }
}
