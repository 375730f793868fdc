using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using System.Collections.Generic;
using System.Threading.Tasks;
using IServiceProvider = JalveBex.Core.Infrastructure.Feature.IServiceProvider;

namespace JalveBex.Core.Office365.Services.Api
{
	/// <summary>
	/// Provider that gets all the data from Graph API to sync the onboarded Office Tenant.
	/// </summary>
	public interface IOffice365Service : IServiceProvider, System.IAsyncDisposable
	{
		/// <summary>
		/// Build a list of <see cref="Office365GroupRequest"/> of the groups in the Office 365 tenant.
		/// </summary>
		/// <param name="cloudTask">The task instance associated to this backup.</param>
		/// <param name="graphProvider">Graph provider API class.</param>
		/// <param name="onlyTeamsGroup">Boolean if the import is for only Teams Groups</param>
		/// <returns>Office365GroupRequest enumerable async of all the groups to import</returns>
		IAsyncEnumerable<Office365GroupRequest> ImportGroupsAsync(IImportCloudTask cloudTask, IMSGraphProvider graphProvider, bool onlyTeamsGroup);

		/// <summary>
		/// Build a list of <see cref="SharePointSiteRequest"/> of the sharepoint sites in the Office 365 tenant.
		/// </summary>
		/// <param name="cloudTask">The task instance associated to this backup.</param>
		/// <param name="graphProvider">Graph provider API class.</param>
		/// <param name="errorHandler">Custom error handler instance.</param>
		/// <returns>List of site metadata entity that represents the sites</returns>
		Task<SharePointSiteResult<SharePointSiteRequest>> ImportSitesAsync(IImportCloudTask cloudTask, IMSGraphProvider graphProvider, ErrorHandler errorHandler);

		/// <summary>
		/// Relay the users prepared in a request so we can call the API.
		/// </summary>
		/// <param name="cloudTask">The task instance associated to this backup.</param>
		/// <param name="graphProvider">Graph provider API class.</param> 
		/// <returns><see cref="UserRequest"/> enumerable async of all the users to import</returns>
		IAsyncEnumerable<UserRequest> ImportUsersAsync(IImportCloudTask cloudTask, IMSGraphProvider graphProvider);
	}
}
