using JalveBex.Core.Selridor.DTO.Request.Groups;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Services.Api
{
	/// <summary>
	/// Service to handle all calls about Cloud Protected for groups entities.
	/// </summary>
	public interface IGroupService
	{
		/// <summary>
		/// Adds any type of group entity in CloudProtected, since this method is limited to just send one group at a time,
		/// it's use only for backward compatibility to send exchange groups via an independent call
		/// See <see cref="JalveBex.Core.Services.Api.ICloudRestService.TryAddGroupsAsync"/>
		/// </summary>
		/// <param name="request"><seealso cref="GroupRequest"/>Selridor GroupRequests as type Exchange.</param>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>A boolean that determines if saving the groups was correct or not.</returns>
		Task<bool> TryAddGroupAsync(GroupRequest request, CancellationToken cancellationToken);
	}
}
