using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Tasks;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api
{
	/// <summary>
	/// Proxy interface to manage low level details when invoking rest endpoints
	/// related to strongly-typed objects with internal cloud protected structure
	/// like todo jobs.
	/// </summary>
	public interface ICloudService
	{
		/// <summary>
		/// Gets a task from the server or returns null if there is not task waiting.
		/// </summary>
		/// <param name="agentGuid">Agent identifier</param>
		/// <param name="token">The cancellation token</param>
		/// <returns>
		/// The task object built given its type from server or null if there are no more tasks.
		/// </returns>
		Task<(ICloudTask NextTask, List<string> RunningTasks, CloudErrorCodes ErrorCode, List<NextTaskFeatureToggleDTO> FeatureToggles)> GetNextTaskAsync(
			string agentGuid,
			CancellationToken token = default);

		/// <summary>
		/// Sends the task state to the server.
		/// </summary>
		/// <param name="taskGuid">The task Id</param>
		/// <param name="taskState">The state to send</param>
		/// <param name="token">The task cancellation token</param>
		/// <returns>The number of changes</returns>
		Task<int> SendTaskStateAsync(string taskGuid, TaskState taskState, CancellationToken token = default);
	}
}
