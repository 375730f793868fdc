/*
 * Task state sent over JSON: a message, the state type and an optional stage written as enum
 * names, plus a summary and counts per error code.
 */
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class TaskState
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public TaskStateType StateType { get; set; }

        /// <summary>
        /// Nullable, so a task with no stage writes null for "stage".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("stage")]
        public TaskStage? Stage { get; set; }
        [JsonProperty("summary")]
        public TaskSummary TaskSummary { get; set; }
        [JsonProperty("errorCodes")]
        public List<ErrorCodeCount> ErrorCodes { get; set; }
    }
}
