/*
 * JSON shape of a task and of its settings. The whole TaskDetailsDTO is read and written through
 * TaskDetailsConverter, which is declared on the class. Settings is typed as TaskSettingsDTO, but
 * DeleteTaskDetails requires it to be a RetentionTaskSettingsDTO and DownloadTaskDetails requires
 * a DownloadTaskSettingsDTO.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Infrastructure.JsonConverters;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Services.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using AdditionalProperties = JalveBex.Core.Selridor.Enum.AdditionalProperties;

namespace JalveBex.Core.Selridor.DTO
{
    [JsonConverter(typeof(TaskDetailsConverter))]
    public class TaskDetailsDTO
    {
        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("settings")]
        public TaskSettingsDTO Settings { get; set; }

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TaskType TaskType { get; set; }

        [JsonProperty("taskOptions")]
        public TaskOptionsDTO Options { get; set; }

        [JsonProperty("additionalPropertiesMap")]
        public Dictionary<AdditionalProperties, object> AdditionalProperties { get; set; }

        [JsonProperty("agentConfig")]
        public TaskAgentConfig AgentConfig { get; set; }

        /// <summary>
        /// A new instance starts in a RUNNING state unless state is assigned.
        /// </summary>
        [JsonProperty("state")]
        public TaskState State { get; set;} = new TaskState() { StateType = TaskStateType.RUNNING };
    }

    /// <summary>
    /// Opt-in serialization maps only the attributed properties. Required.Always makes Newtonsoft
    /// reject settings whose organization is missing or null when it deserializes this type.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TaskSettingsDTO
    {
        [JsonProperty(PropertyName = "organization", Required = Required.Always)]
        public NameAndGuidListRecord Organization { get; set; }
        
        [JsonProperty(PropertyName = "serviceConfig")]
        public ServiceConfigForAgent ServiceConfig { get; set; }

        [JsonProperty(PropertyName = "optionalProperties")]
        public Dictionary<string, string> OptionalProperties { get; set; }

        [JsonProperty("protectedEntityType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ProtectedEntityTypeEnum ProtectedEntityType { get; set; }
    }
}
