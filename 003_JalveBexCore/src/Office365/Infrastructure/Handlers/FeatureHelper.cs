using Akka.Streams;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor;
using JalveBex.Core.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Infrastructure.Handlers;

/// <summary>
/// What one task's feature shares: its logger, configuration, error handling, progress sender and
/// stream materializer, and the staging of what it backs up.
/// </summary>
public sealed class FeatureHelper
{
    public delegate FeatureHelper Factory(string taskId, string featureId, ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer);

    private readonly string _taskId;
    private readonly string _featureId;
    private readonly CloudRestService.Factory _restServiceFactory;
    private readonly FilesystemStageProvider.Factory _stageProviderFactory;

    public FeatureHelper(string taskId, string featureId, ErrorHandler errorHandler,
        ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer, ILogger logger,
        JalveBex.Core.DTO.Configuration configuration, CloudRestService.Factory restServiceFactory,
        FilesystemStageProvider.Factory stageProviderFactory)
    {
        _taskId = taskId;
        _featureId = featureId;
        ErrorHandler = errorHandler;
        TaskProgressSender = taskProgressSender;
        ActorMaterializer = actorMaterializer;
        Logger = logger;
        Configuration = configuration;
        _restServiceFactory = restServiceFactory;
        _stageProviderFactory = stageProviderFactory;
    }

    public ILogger Logger { get; }
    public JalveBex.Core.DTO.Configuration Configuration { get; }
    public ErrorHandler ErrorHandler { get; }
    public ITaskProgressSender TaskProgressSender { get; }
    public ActorMaterializer ActorMaterializer { get; }

    /// <summary>
    /// A stage provider on the task's staging folder, reporting to the server as this task.
    /// </summary>
    public IStageProvider GetStageProvider(ICloudTask task)
    {
        return _stageProviderFactory(Logger, _restServiceFactory(_taskId, _featureId), task.StagePath);
    }

    /// <summary>
    /// Adds to the task's progress: bytes transferred, objects and directories found, and the
    /// counter of objects and directories done or skipped. The progress sender adds these up and
    /// sends them every minute and at the end.
    /// </summary>
    public void SetProgress(ICloudTask task, long? transferSize = null, int? totalObjects = null,
        int? totalDirectories = null, Counter? diagnosticsCounter = null, TaskStateType? stateType = null)
    {
        TaskProgressSender.SetProgress(new DiagnosticData(task.Guid, task.FeatureId ?? _featureId, task.CancellationSource,
            diagnosticsCounter, new TotalCounter(transferSize, totalObjects, totalDirectories), stateType ?? TaskStateType.RUNNING));
    }
}
