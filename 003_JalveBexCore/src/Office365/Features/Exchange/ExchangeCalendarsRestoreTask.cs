/*
 * Sets up everything needed to restore one user's Exchange calendars for a single task run, then
 * hands the work to ExchangeCalendarsRestoreFeature. ExecuteTaskAsync checks the task's Graph
 * settings and opens a Graph provider. It resolves the user's id and email and looks up the user,
 * then builds the helper, EWS, event, contact, base, metadata and stage providers around that
 * user. The injected factories are stored but never changed, so each run creates its own
 * providers, and the using declarations dispose them when the run ends.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features.Exchange
{
    /// <summary>
    /// Links this task to its metadata class and to Office365Service.
    /// </summary>
    [Feature(typeof(ExchangeCalendarsRestoreTaskMetadata), typeof(Services.Office365Service))]
    public sealed class ExchangeCalendarsRestoreTask(ILogger logger, Providers.ContactProvider.Factory contactProviderFactory, Providers.EventProvider.Factory eventProviderFactory,
        Providers.EWSProvider.Factory ewsProviderFactory, Providers.ProviderBase.Factory<Calendar> providerBase, Providers.MSGraphProvider.GraphFactory graphFactory, Configuration configuration,
        TransferTimeHandler transferTimeHandler, FeatureHelper.Factory featureHelperFactory) : IFeature, IFeature<ICloudTask>
    {
        private readonly Providers.ContactProvider.Factory _contactProviderFactory = contactProviderFactory;
        private readonly Providers.EventProvider.Factory _eventProviderFactory = eventProviderFactory;
        private readonly Providers.EWSProvider.Factory _ewsProviderFactory = ewsProviderFactory;
        private readonly Providers.ProviderBase.Factory<Calendar> _providerBaseFactory = providerBase;
        private readonly Providers.MSGraphProvider.GraphFactory _graphFactory = graphFactory;
        private readonly FeatureHelper.Factory _featureHelperFactory = featureHelperFactory;
        public ILogger Logger { get; set; } = logger;
        private Configuration Configuration { get; } = configuration;
        private TransferTimeHandler TransferTimeHandler { get; } = transferTimeHandler;

        /// <summary>
        /// Returns at once because the providers are created and disposed inside each
        /// ExecuteTaskAsync call.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        public async Task ExecuteTaskAsync(ICloudTask task, IPublicCloudRestService cloudRestService, Configuration configuration, ErrorHandler errorHandler,
            ITaskProgressSender taskProgressSender, Akka.Streams.ActorMaterializer actorMaterializer)
        {
            // A null task passes this cast and is caught by the null check that follows, while a
            // task of another type throws here.
            var cloudTask = (IUserCloudTask)task;

            ArgumentNullException.ThrowIfNull(cloudTask, nameof(cloudTask));
            ArgumentNullException.ThrowIfNull(cloudTask.GraphConfig, nameof(cloudTask.GraphConfig));

            // This uses the method's configuration argument, while the providers below use the
            // injected Configuration property.
            using var graphProvider = _graphFactory.Invoke(Logger, cloudTask.GraphConfig, configuration);
            var (userId, userEmail) = UserService.GetUserIdAndEmailByUserCloudTask(cloudTask);

            ArgumentNullException.ThrowIfNull(userId, nameof(userId));
            ArgumentNullException.ThrowIfNull(userEmail, nameof(userEmail));

            // From here on, the looked-up user's Id and Mail feed the providers, not the raw id
            // and email taken from the task.
            var user = await graphProvider.GetUserByIdAsync(userId, userEmail);
            // The helper is shared by the EWS provider, the base provider, the stage provider and
            // the feature, so they all report through the same error handler and progress sender.
            var featureHelper = _featureHelperFactory.Invoke(task.Guid, task.FeatureId, errorHandler, taskProgressSender, actorMaterializer);
            var ewsProvider = _ewsProviderFactory.Invoke(Logger, Configuration, cloudTask.GraphConfig, user.Mail, featureHelper);
            using var eventProvider = _eventProviderFactory.Invoke(Logger, graphProvider, TransferTimeHandler, Configuration, task.AdditionalProperties);
            using var contactProvider = _contactProviderFactory.Invoke(Logger, TransferTimeHandler, Configuration, graphProvider);
            using var provider = _providerBaseFactory.Invoke(Logger, graphProvider, cloudTask.GraphConfig, user.Id, user.Mail, TransferTimeHandler, Configuration, featureHelper,
                cloudTask.AdditionalProperties, WellKnownDriveName.None);
            var metadataProvider = new Providers.Metadata.EventMetadataProvider(Logger, Configuration, graphProvider);
            using var stageProvider = featureHelper.GetStageProvider(cloudTask);

            // Awaiting here keeps every using-declared provider alive until the feature has
            // finished.
            await new ExchangeCalendarsRestoreFeature(Logger, cloudRestService, ewsProvider, eventProvider, provider, featureHelper, user, Configuration, errorHandler,
                TransferTimeHandler, metadataProvider, stageProvider)
                .ExecuteTaskAsync(cloudTask, cloudRestService, Configuration, errorHandler, taskProgressSender, actorMaterializer);
        }
    }
}
