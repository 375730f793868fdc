/*
 * Agent settings as delivered remotely: identity, job, log and task sections, an update time and a
 * heartbeat interval. The constructor pre-creates the job and log sections tagged as remote,
 * because their Source is never read from JSON.
 */
using static JalveBex.Core.DTO.Configuration;
using Newtonsoft.Json;

namespace JalveBex.Core.DTO.Config;

[JsonObject(MemberSerialization.OptIn)]
public sealed class RemoteAgentConfig
{
    [JsonProperty(PropertyName = "name")] public string Name { get; set; }

    [JsonProperty(PropertyName = "guid")] public string Guid { get; set; }

    /// <summary>
    /// A bare JsonProperty maps this under the key "UpdateTime".
    /// </summary>
    [JsonProperty]
    public long UpdateTime { get; set; } = 0;

    [JsonProperty(PropertyName = "jobsConfig", Required = Required.AllowNull)]
    public JobConfigSection Jobs { get; set; }

    [JsonProperty(PropertyName = "logsConfig", Required = Required.AllowNull)]
    public LogConfigSection Logs { get; set; }

    /// <summary>
    /// With no initializer, TaskConfig stays null when tasksConfig is absent.
    /// </summary>
    [JsonProperty(PropertyName = "tasksConfig")]
    public TaskConfigSection TaskConfig { get; set; }

    /// <summary>
    /// Required.AllowNull makes deserialization throw if the key is missing, so 180 matters only
    /// for instances built in code.
    /// </summary>
    [JsonProperty(PropertyName = "HeartbeatInterval", Required = Required.AllowNull)]
    public int HeartbeatInterval { get; set; } = 180;

    public RemoteAgentConfig()
    {
        Logs = new LogConfigSection { Source = ConfigurationSource.Remote };
        Jobs = new JobConfigSection { Source = ConfigurationSource.Remote };
    }
}
