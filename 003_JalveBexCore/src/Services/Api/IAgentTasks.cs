using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Tasks;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api
{
	/// <summary>
	/// Proxy interface to manage low level details when invoking rest endpoints
	/// related to strongly-typed objects with internal cloud protected structure
	/// like tasks.
	/// </summary>
	public interface IAgentTasks
	{
        /// <summary>
        /// Sends optional properties object to the API to patch the task with.
        /// </summary>
        /// <param name="taskGuid">Guid of the task to patch</param>
        /// <param name="optionalProperties">POco OBject containing the optional properties for the target task</param>
        /// <param name="method">Http method to send the optional properties with</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Http response of the patching request</returns>
        Task<bool> SendOptionalPropertiesAsync(
			string taskGuid,
			System.Collections.Generic.Dictionary<string, string> optionalProperties,
			HttpMethod method,
            CancellationToken cancellationToken);

        /// <summary>
        /// Method for sending diagnostics data to cloud protected
        /// </summary>
        /// <param name="data">diagnostic data to include in the request.</param>
        /// <param name="isLast">Determines if its the last diagnostic log of the task or backup.</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>Whether the progress was sent or not</returns>
        Task<RestResponseObject<ErrorResponse>> SendTaskProgressAsync(DiagnosticData data, bool isLast, CancellationToken token);

        /// <summary>
        /// Sends the updated task state to the cloud
        /// </summary>
        /// <param name="taskGuid">The task guid</param>
        /// <param name="state">The new task state</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>The response status code from the cloud request</returns>
        Task<int> SendTaskStateAsync(string taskGuid, TaskState state, CancellationToken cancellationToken);

        /// <summary>
        /// Change the task operation to full backup maintaining the type on the job.
        /// </summary>
        /// <param name="guid">Guid of the current job going to be backed up using full backup</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        public Task ChangeTaskToFullBackupAsync(string guid, CancellationToken cancellationToken);
    }
}
