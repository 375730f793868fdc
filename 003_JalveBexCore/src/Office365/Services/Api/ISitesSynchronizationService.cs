using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Services.Api
{
	/// <summary>
	/// Sends the tenant sites gathered by ImportSitesAsync to CloudProtected and returns the counts
	/// shown in the Agent UI.
	/// </summary>
	public interface ISitesSynchronizationService
	{
		/// <summary>
		/// Synchronize sites in office tenant of sites in CloudProtected.
		/// </summary>
		/// <param name="cloudTask">The task instance associated to this backup.</param>
		/// <param name="cloudRestService">CloudProtected service instance.</param>
		/// <param name="cloudSites">Sites that need to be synchronized.</param>
		/// <returns>The results to show in the Agent UI screen</returns>
		public Task<JobResult> ImportCloudSitesAsync(
			IImportCloudTask cloudTask,
			ICloudRestService cloudRestService,
			SharePointSiteResult<SharePointSiteRequest> cloudSites);
	}
}
