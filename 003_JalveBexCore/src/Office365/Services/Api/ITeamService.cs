using JalveBex.Core.Selridor.DTO.Request.Teams;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.DTO.Teams;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Services.Api
{
	/// <summary>
	/// Service to handle all calls about Cloud Protected for teams entities.
	/// </summary>
	public interface ITeamService
	{

		/// <summary>
		/// Adds any type of group entity in CloudProtected, since this method is limited to just send one group at a time,
		/// it's use only for backward compatibility to send exchange groups via an independent call
		/// See <see cref="JalveBex.Core.Services.Api.ICloudRestService.TryAddGroupsAsync"/>
		/// </summary>
		/// <param name="request"><seealso cref="TeamsRequest"/> SelridorRequests</param>
		/// <returns>A boolean that determines if saving the groups was correct or not.</returns>
		Task<bool> TryAddTeamAsync(TeamsRequest request, CancellationToken cancellationToken);

		/// <summary>
		/// Gets teams metadata in CloudProtected.
		/// </summary>
		/// <param name="teamId">id of a team.</param>
		/// <returns>Team metadata entity from Cloud Protected.</returns>
		Task<TeamMetadata> GetTeamMetadataAsync(string teamId, CancellationToken cancellationToken);

		/// <summary>
		/// Sets the messages preview for a team
		/// </summary>
		/// <param name="protectedObjectGuid">Job Guid of the Teams job</param>
		/// <param name="messages">A collection of teamsMessages to upload to cloudProtected</param>
		/// <returns>True if successful.</returns>
		public Task<bool> SetMessagePreviewAsync(
			string protectedObjectGuid,
			ICollection<TeamsMessage> messages, CancellationToken token);

		/// <summary>
		/// Gets the messages preview for a team
		/// </summary>
		/// <param name="guid">Guid of the team</param>
		/// <returns>True if successful.</returns>
		public Task<List<TeamsMessage>> GetMessagesPreviewAsync(string guid, CancellationToken cancellationToken);
	}
}
