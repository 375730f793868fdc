using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO;

/// <summary>
/// Only guid is required. Agent and Orgranization may stay null despite their non-null types when
/// their keys are absent. The JSON key for Orgranization is matched exactly as spelled.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class TaskListRecord
{
    /// <summary>
    /// Gets or sets the agent/computer name and guid
    /// </summary>
    [JsonProperty(PropertyName = "agent")]
    public NameAndGuidListRecord Agent { get; set; } = default!;

    /// <summary>
    /// Gets or sets the date and time when the task was created
    /// </summary>
    [JsonProperty(PropertyName = "created")]
    public long Created { get; set; }

    /// <summary>
    /// Gets or sets the error count
    /// </summary>
    [JsonProperty(PropertyName = "errors")]
    public int Errors { get; set; }

    /// <summary>
    /// Gets or sets the date and time for when the scheduled request should expire
    /// </summary>
    [JsonProperty(PropertyName = "expires")]
    public long Expires { get; set; }

    /// <summary>
    /// Gets or sets backup task file count
    /// </summary>
    [JsonProperty(PropertyName = "filesCount")]
    public long FilesCount { get; set; }

    /// <summary>
    /// Gets or sets the task guid as a string value
    /// </summary>
    [JsonProperty(PropertyName = "guid", Required = Required.Always)]
    public string Guid { get; set; } = default!;

    /// <summary>
    /// Gets or sets the date and time for when the scheduled request should be executed
    /// </summary>
    [JsonProperty(PropertyName = "notBefore")]
    public long NotBefore { get; set; }  // JS date with time

    /// <summary>
    /// Gets or sets the Organization name and guid
    /// </summary>
    [JsonProperty(PropertyName = "orgranization")]
    public NameAndGuidListRecord Orgranization { get; set; } = default!;

    /// <summary>
    /// Gets or sets the request parameters
    /// </summary>
    [JsonProperty(PropertyName = "requestParameters")]
    public List<CustomParameterListRecord>? RequestParameters { get; set; }

    /// <summary>
    /// Gets or sets the task settings
    /// </summary>
    [JsonProperty(PropertyName = "settings")]
    public TaskSettingsListRecord? Settings { get; set; }

    /// <summary>
    /// Gets or sets the task state
    /// </summary>
    [JsonProperty(PropertyName = "state")]
    public TaskState State { get; set; }

    /// <summary>
    /// Gets or sets backup task total file count
    /// </summary>
    [JsonProperty(PropertyName = "totalFilesCount")]
    public long TotalFilesCount { get; set; }

    /// <summary>
    /// Gets or sets the task type
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public TaskType Type { get; set; }
}
