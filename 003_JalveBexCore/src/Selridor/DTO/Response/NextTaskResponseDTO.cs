/*
 * JSON reply holding a new task, which can be set only at initialization, and a list of running
 * tasks as strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JalveBex.Core.Selridor.DTO.Response
{
	public class NextTaskResponseDTO
	{
		[JsonProperty("newTask")]
		public TaskDetailsDTO NewTask { get; init; }

		[JsonProperty("runningTasks")]
		public List<string> RunningTasks { get; set; }
	}
}
