using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Request.SharePoint;
using JalveBex.Core.Selridor.DTO.Request.Teams;
using JalveBex.Core.Office365.Services.Api;

using System;

namespace JalveBex.Core.Services.Api
{
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using JalveBex.Core.DTO.Config;
	using JalveBex.Core.Selridor.DTO;
	using JalveBex.Core.Selridor.DTO.Request.Groups;

	/// <summary>
	/// Interface to access Cloud Protected for all remote agent operations.
	/// </summary>
	public interface ICloudRestService : IPublicCloudRestService, 
                                                 IProtectedObjects, 
                                                 IAgentTasks, 
                                                 IApiService, 
                                                 IDisposable,
                                                 IProtectedObjectVersions,
                                                 IUnprotectedObjects,
                                                 ISiteService,
                                                 ITeamService,
                                                 IGroupService
    {
        /// <summary>
        /// Adds users in cloud protected given specific request data.
        /// </summary>
        /// <param name="request"><seealso cref="UserRequest"/> A user for an Office 365 tenant to send to Cloud Protected.</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
        /// <returns><seealso cref="No Content"/> in case of success</returns>
        public Task<bool> TryAddUsersAsync(IEnumerable<UserRequest> request, CancellationToken cancellationToken);

        /// <summary>
        /// Saves a batch of groups entities to Cloud Protected
        /// </summary>
        /// <param name="request"><seealso cref="Office365GroupRequest"/> Groups for an Office 365 tenant to send to Cloud Protected.</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
        /// <returns><seealso cref="No Content"/> in case of success</returns>
        Task<bool> TryAddGroupsAsync(IEnumerable<Office365GroupRequest> request, bool onlyTeamsGroup, CancellationToken cancellationToken);

		/// <summary>
		/// Sends heartbeats to Cloud Protected on a regular basis.
		/// </summary>
		/// <param name="agentGuid">Guid of the agent so the status is sent on this heartbeat.</param>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>
		/// If the operation was correct and a list of texts to print in the UI.
		/// </returns>
		/// <exception cref="ApiException">If the status code is not success</exception>
        Task<HeartBeatDetails> SendHeartbeatAsync(string agentGuid, CancellationToken cancellationToken);

        /// <summary>
		/// Refreshes the Agent configuration
		/// </summary>
		/// <param name="agentGuid">Guid of the Agent</param>
		/// <returns>The agent configuration</returns>
		/// <exception cref="ApiException">Throws when there's an exception</exception>
		Task<RemoteAgentConfig> RefreshAgentConfigAsync(string agentGuid, CancellationToken token);

		/// <summary>
		/// Polls cloud to check if the async job is done or not.
		/// </summary>
		/// <param name="jobId">The async job guid returned by the cloud entity crud API operations.</param>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>The task that represents the async operation of waiting for an async job.</returns>
		public Task<bool> WaitForFinishTaskAsync(string jobId, CancellationToken cancellationToken);
	}
}
