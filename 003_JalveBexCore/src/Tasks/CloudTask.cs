/*
 * Turns a TaskDTO plus the shared Configuration into a cloud task that the subclasses below
 * specialize. The public constructor sets identifiers, a fresh cancellation source, the service
 * provider settings and the initial state. It then builds GraphConfig, then options, then, for
 * non-import tasks, the staging path and optional tokens, and last the additional properties. The
 * protected constructor rebuilds one task as another kind while sharing state, cancellation source
 * and property maps with it, so a state change or Dispose on either reaches both.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Services.Api;
using System.Text.Json.Nodes;

namespace JalveBex.Core.Tasks;
using StagePath = String;
using TaskType = JalveBex.Core.Cloud.Models.TaskType;
using TaskStateType = JalveBex.Core.Cloud.Models.TaskStateType;

public class CloudTask : ICloudTask
{
    public List<string> StorageConfigs { get; private set; } = new List<string>();
    /// <summary>
    /// Maps each optional property key to its delta token, or to its skip token when the delta
    /// token is null; stays empty for IMPORT tasks, which never fill it.
    /// </summary>
    public IDictionary<string, string> OptionalProperties { get; private set; } = new Dictionary<string, string>();
    public Dictionary<AdditionalProperties, dynamic> AdditionalProperties { get; private set; } = new();

    public CloudTask(TaskDTO taskDto, Configuration configuration) {
        ArgumentNullException.ThrowIfNull(taskDto);

        Type = taskDto.Type.GetValueOrDefault();
        FeatureId = taskDto.Settings?.ServiceFeature?.Guid;
        FeatureName = taskDto.Settings?.ServiceFeature?.Name;
        // A missing guid throws here rather than leaving the property null.
        Guid = taskDto.Guid ?? throw new InvalidOperationException("Missing task guid");
        CancellationSource = new CancellationTokenSource();
        JalveBexConfiguration = configuration;
        if (taskDto.Settings is not null) {
            CloudSpConfiguration = new ServiceProviderConfiguration(taskDto.Settings);
        }
        FeatureContainerGuid = taskDto.Settings?.FeatureContainerGuid;
        OrganizationGuid = taskDto.Settings?.Organization?.Guid;
        // With no DTO state, StateType takes its default and Stage is null; with a state but no
        // stage, Stage becomes the enum's default value, not null.
        State = new TaskState() {
            StateType = taskDto.State?.Type ?? default,
            Stage = taskDto.State?.Stage.GetValueOrDefault()
        };

        // The task passed here has identifiers, configurations and state set, but not yet its
        // options, staging path or property maps.
        GraphConfig = MSGraphConfig.ToMsGraphConfig(this, JalveBexConfiguration);
        InitializeOptions(taskDto);
        InitializeNonImportProperties(taskDto);
        InitializeAdditionalProperties(taskDto);
    }

    /// <summary>
    /// Copy constructor: shares state, cancellation source, staging path, additional and optional
    /// properties with the source task; only Options is copied.
    /// </summary>
    protected CloudTask(ICloudTask cloudTask) {
        Type = cloudTask.Type;
        FeatureId = cloudTask.FeatureId;
        FeatureName = cloudTask.FeatureName;
        Guid = cloudTask.Guid;
        CancellationSource = cloudTask.CancellationSource;
        JalveBexConfiguration = cloudTask.JalveBexConfiguration;
        CloudSpConfiguration = cloudTask.CloudSpConfiguration;
        FeatureContainerGuid = cloudTask.FeatureContainerGuid;
        OrganizationGuid = cloudTask.OrganizationGuid;
        State = cloudTask.State;
        OptionalProperties = cloudTask.OptionalProperties;
        Options = cloudTask.Options.NewInstance();
        AdditionalProperties = cloudTask.AdditionalProperties;
        StagePath = cloudTask.StagePath;
        GraphConfig = cloudTask.GraphConfig;
    }

    public string Guid { get; }
    public CancellationTokenSource CancellationSource { get; }
    public Configuration JalveBexConfiguration { get; }
    public IServiceProviderConfiguration? CloudSpConfiguration { get; }
    public string? FeatureContainerGuid { get; }
    public StagePath StagePath { get; private set; }
    public string? FeatureId { get; set; }
    public TaskState State { get; private set; }
    public TaskOptions Options { get; private set; }
    /// <summary>
    /// The protected constructor does not copy this, so every instance, copies included, starts
    /// with its own empty map.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentDictionary<string, bool> ProtectionProgressData { get; } = new();
    public TaskType Type { get; }
    public string? FeatureName { get; }

    /// <summary>
    /// Copies share the same TaskState object, so when State already exists, setting the type here
    /// changes it for every task sharing that object.
    /// </summary>
    public void SetTaskState(TaskStateType type) {
        if (State == null) {
            State = new TaskState();
        }
        State.StateType = type;
    }

    public MSGraphConfig GraphConfig { get; }
    public string? OrganizationGuid { get; }

    public delegate ICloudTask Factory(TaskDTO taskDto);

    /// <summary>
    /// Cancels before disposing so holders of the token see the cancellation; copies share this
    /// source, so disposing one cancels all of them.
    /// </summary>
    public void Dispose() {
        CancellationSource.Cancel();
        CancellationSource.Dispose();
    }

    private void InitializeAdditionalProperties(TaskDTO taskDto) {
        // Each key must exactly name an AdditionalProperties member or Enum.Parse throws; a
        // missing map gives an empty dictionary.
        AdditionalProperties = taskDto.AdditionalPropertiesMap?.AdditionalData
            ?.Select(x => new KeyValuePair<AdditionalProperties, dynamic>(Enum.Parse<AdditionalProperties>(x.Key), x.Value))
            .ToDictionary(s => s.Key, s => s.Value) ?? new();
    }

    private void InitializeOptions(TaskDTO taskDto) {
        ArgumentNullException.ThrowIfNull(taskDto);
        TaskOptions taskOptions = new TaskOptions() {
            Container = taskDto.TaskOptions?.Container ?? null,
            Deleted = taskDto.TaskOptions?.Deleted ?? false,
            DestinationExternalEmail = taskDto.TaskOptions?.DestinationExternalEmail ?? null,
            DestinationExternalSourceId = taskDto.TaskOptions?.DestinationExternalSourceId ?? null,
            ForceFullBackup = taskDto.TaskOptions?.ForceFullBackup ?? false,
            IncludeInRestore = taskDto.TaskOptions?.IncludeInRestore ?? new List<string>(),
            Overwrite = taskDto.TaskOptions?.Overwrite ?? false,
            Path = taskDto.TaskOptions?.Path,
            PointInTime = taskDto.TaskOptions?.PointInTime
        };
        Options = taskOptions;
    }

    private void InitializeOptionalProperties(TaskDTO taskDto) {
        // A missing key, or an entry with neither token, throws; two entries with the same key
        // make ToDictionary throw.
        OptionalProperties = taskDto.Settings?.OptionalProperties
            ?.Select(x => new KeyValuePair<string, string>(x.PropertyKey ?? throw new InvalidOperationException("Missing PropertyKey"),
                    x.Token?.DeltaToken ?? x.Token?.SkipToken ?? throw new InvalidOperationException("Missing DeltaToken or SkipToken")))
            .ToDictionary(s => s.Key, s => s.Value) ?? new();
    }

    private void InitializeNonImportProperties(TaskDTO taskDto) {
        if (taskDto.Type == TaskType.IMPORT) {
            return;
        }

        // Picks the single entry named STAGING_PATH; if it is absent, or its value is not a string
        // so the as-cast yields null, the constructor throws ArgumentNullException.
        StagePath = taskDto.AdditionalPropertiesMap?.AdditionalData?
            .Where(w => w.Key == Selridor.Enum.AdditionalProperties.STAGING_PATH.ToString())
            .Select(s => s.Value).SingleOrDefault() as string
            ?? throw new ArgumentNullException(nameof(Selridor.Enum.AdditionalProperties.STAGING_PATH), $"Parameter is not set for task");
        InitializeOptionalProperties(taskDto);
    }
}
