/*
 * JSON state of a task: a state type and an optional stage, both written as enum names, a list of
 * error code counts, and a summary.
 */
using System;
using System.Collections.Generic;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO
{
	public class TaskState
	{
		[JsonConverter(typeof(StringEnumConverter))]
		[JsonProperty("type")]
		public TaskStateType StateType { get; set; }

		[JsonProperty("stage")]
		[JsonConverter(typeof(StringEnumConverter))]
		public TaskStage? Stage { get; set; }

		[JsonProperty("errorCodes")]
		public List<ErrorCodeCount> ErrorCodes { get; set; }

		/// <summary>
		/// Starts as a TaskSummary of zeros with a zero TimeSpan, so a new state has a summary
		/// before any is set.
		/// </summary>
		[JsonProperty("summary")]
		public ISummary TaskSummary { get; set; } = new TaskSummary(0, 0, 0, 0, 0, 0, 0L, TimeSpan.Zero, 0L, 0);
	}
}
