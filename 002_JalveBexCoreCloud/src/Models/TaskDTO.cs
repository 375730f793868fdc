using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
namespace JalveBex.Core.Cloud.Models {
    /// <summary>
    /// A task that represents work performed by the agent. The agent continues to perform these tasks until they have finished or have been cancelled. 
    /// </summary>
    #pragma warning disable CS1591
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    public partial class TaskDTO : IAdditionalDataHolder, IParsable 
    #pragma warning restore CS1591
    {
#nullable enable
        /// <summary>Additional options about the task, such as who requested the task. Not all tasks will include these options (such as the periodic sync task).</summary>
        public TaskDTO_additionalPropertiesMap? AdditionalPropertiesMap
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>GUID of the agent associated with this task. An agent will ignore tasks not intended for them.</summary>
        public string? AgentGuid
        {
            get;set;
        }
#nullable restore
#nullable enable
        /// <summary>Properties to track uploaded and completed changed sizes associated with performing the task.</summary>
        public List<BackupSizeDTO>? BackupSize
        {
            get;set;
        }
#nullable restore
        /// <summary>Timestamp in milliseconds from the epoch (Jan 1, 1970 00:00:00.000 GMT) that a task completed.</summary>
        public long? EndTime
        {
            get;set;
        }
#nullable enable
        /// <summary>Globally unique identifier (GUID).</summary>
        public string? Guid
        {
            get;set;
        }
#nullable restore
        /// <summary>If a task is in progress or pending.</summary>
        public bool? InProgress
        {
            get;set;
        }
        /// <summary>Overall progress of the task (0-100).</summary>
        public int? Progress
        {
            get;set;
        }
#nullable enable
        /// <summary>The sbrTaskGuid property</summary>
        public string? SbrTaskGuid
        {
            get;set;
        }
#nullable restore
        /// <summary>Miscellaneous settings associated with performing the task. Not all tasks will include these settings.</summary>
#nullable enable
        public TaskSettingsDTO? Settings
        {
            get;set;
        }
#nullable restore
        /// <summary>Timestamp in milliseconds from the epoch (Jan 1, 1970 00:00:00.000 GMT) that the task started.</summary>
        public long? StartTime
        {
            get;set;
        }
#nullable enable
        /// <summary>State of a task.</summary>
        public TaskStateDTO? State
        {
            get;set;
        }
#nullable restore
        /// <summary>Settings when performing a task. Not all tasks will include this property.</summary>
#nullable enable
        public TaskOptionsDTO? TaskOptions
        {
            get;set;
        }
#nullable restore
        /// <summary>Progress details about a task.</summary>
#nullable enable
        public TaskProgressDTO? TaskProgress
        {
            get;set;
        }
#nullable restore
        /// <summary>Uploaded size in bytes. Applicable only if the task is an upload.</summary>
        public long? TransferSize
        {
            get;set;
        }
        /// <summary>Type of CloudTask</summary>
        public TaskType? Type
        {
            get;set;
        }
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData
        {
            // Keeps properties outside the fifteen mapped ones, so a task read and written back
            // loses no fields.
            get;set;
        }
#nullable enable
        /// <summary>
        /// Instantiates a new <see cref="global::JalveBex.Core.Cloud.Models.TaskDTO"/> and sets the default values.
        /// </summary>
#pragma warning restore CS8618
        public TaskDTO()
        {
            // Always starts empty so Serialize can pass it to WriteAdditionalData without a null
            // check.
            AdditionalData = new Dictionary<string, object>();
        }
#pragma warning restore CS8618
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <returns>A <see cref="global::JalveBex.Core.Cloud.Models.TaskDTO"/></returns>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
#nullable enable
        public static global::JalveBex.Core.Cloud.Models.TaskDTO CreateFromDiscriminatorValue(IParseNode parseNode)
        {
            // Only null-checks the node; no discriminator is read, so a plain TaskDTO is always
            // returned.
            _ = parseNode ?? throw new ArgumentNullException(nameof(parseNode));
            return new global::JalveBex.Core.Cloud.Models.TaskDTO();
        }
#nullable restore
#nullable enable
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers()
        {
            // Nested objects are built through each type's CreateFromDiscriminatorValue; a key
            // missing from this map is kept in AdditionalData instead of being parsed.
            return new Dictionary<string, Action<IParseNode>>
            {
                { "additionalPropertiesMap", n => { AdditionalPropertiesMap = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.TaskDTO_additionalPropertiesMap>(global::JalveBex.Core.Cloud.Models.TaskDTO_additionalPropertiesMap.CreateFromDiscriminatorValue); } },
                { "agentGuid", n => { AgentGuid = n.GetStringValue(); } },
                { "backupSize", n => { BackupSize = n.GetCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.BackupSizeDTO>(global::JalveBex.Core.Cloud.Models.BackupSizeDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                { "endTime", n => { EndTime = n.GetLongValue(); } },
                { "guid", n => { Guid = n.GetStringValue(); } },
                { "inProgress", n => { InProgress = n.GetBoolValue(); } },
                { "progress", n => { Progress = n.GetIntValue(); } },
                { "sbrTaskGuid", n => { SbrTaskGuid = n.GetStringValue(); } },
                { "settings", n => { Settings = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.TaskSettingsDTO>(global::JalveBex.Core.Cloud.Models.TaskSettingsDTO.CreateFromDiscriminatorValue); } },
                { "startTime", n => { StartTime = n.GetLongValue(); } },
                { "state", n => { State = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.TaskStateDTO>(global::JalveBex.Core.Cloud.Models.TaskStateDTO.CreateFromDiscriminatorValue); } },
                { "taskOptions", n => { TaskOptions = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.TaskOptionsDTO>(global::JalveBex.Core.Cloud.Models.TaskOptionsDTO.CreateFromDiscriminatorValue); } },
                { "taskProgress", n => { TaskProgress = n.GetObjectValue<global::JalveBex.Core.Cloud.Models.TaskProgressDTO>(global::JalveBex.Core.Cloud.Models.TaskProgressDTO.CreateFromDiscriminatorValue); } },
                { "transferSize", n => { TransferSize = n.GetLongValue(); } },
                { "type", n => { Type = n.GetEnumValue<TaskType>(); } },
            };
        }
#nullable restore
#nullable enable
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer)
        {
            // Throws on a null writer before any field is written.
            _ = writer ?? throw new ArgumentNullException(nameof(writer));
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.TaskDTO_additionalPropertiesMap>("additionalPropertiesMap", AdditionalPropertiesMap);
            writer.WriteStringValue("agentGuid", AgentGuid);
            // Each BackupSizeDTO in the list is serialized through its own Serialize method.
            writer.WriteCollectionOfObjectValues<global::JalveBex.Core.Cloud.Models.BackupSizeDTO>("backupSize", BackupSize);
            writer.WriteLongValue("endTime", EndTime);
            writer.WriteStringValue("guid", Guid);
            writer.WriteBoolValue("inProgress", InProgress);
            writer.WriteIntValue("progress", Progress);
            writer.WriteStringValue("sbrTaskGuid", SbrTaskGuid);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.TaskSettingsDTO>("settings", Settings);
            writer.WriteLongValue("startTime", StartTime);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.TaskStateDTO>("state", State);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.TaskOptionsDTO>("taskOptions", TaskOptions);
            writer.WriteObjectValue<global::JalveBex.Core.Cloud.Models.TaskProgressDTO>("taskProgress", TaskProgress);
            writer.WriteLongValue("transferSize", TransferSize);
            writer.WriteEnumValue<TaskType>("type", Type);
            // Written last so properties kept from reading go back out with the task.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
