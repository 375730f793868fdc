using JalveBex.Core.Tasks;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.Cloud
{
    /// <summary>
    /// Provider that handles all the requests related to tasks.
    /// </summary>
    public interface ICloudTaskProvider
    {
        /// <summary>
		/// Creates request to send optional properties of a task to server.
		/// </summary>
		/// <param name="taskGuid">guid of the task to send the optional property to</param>
		/// <param name="optionalProperties">dictionary with key value of the optional property</param>
        /// <param name="patch">optional property to determine if the method is PATCH otherwise Post</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
		/// <returns>http response of the send operation</returns>
		public Task SendOptionalPropertiesAsync(string taskGuid, Dictionary<string, string> optionalProperties, bool patch = true, CancellationToken token = default);

        /// <summary>
        /// Creates request to send the state of a task to the server.
        /// </summary>
        /// <param name="taskGuid">guid of the task to send the update state of the task</param>
        /// <param name="state">task state enum to send to the server</param>
        /// <param name="token">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>http response of the send operation</returns>
        public Task SendTaskStateAsync(string taskGuid, TaskState state, CancellationToken token = default);
    }
}
