using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Request.SharePoint;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Services.Api
{
	/// <summary>
	/// Service to handle all calls about Cloud Protected for SharePoint entities.
	/// </summary>
	public interface ISiteService
	{
		/// <summary>
		/// Adds a batch of SharePoint Sites to CloudProtected.
		/// </summary>
		/// <param name="requests">The collection of Office 365 SharePoint Sites that will be sent to CloudProtected in a batch</param>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>A boolean that determines if saving all site requests was correct or not.</returns>
		Task<bool> TryAddSitesAsync(IEnumerable<SharePointSiteRequest> requests, CancellationToken cancellationToken = default);

		/// <summary>
		/// Adds metadata for a site with template <see cref="JalveBex.Core.DTO.SharePoint.SiteTemplate.SofiaHub"/> which is a site in SharePoint, this site is saved with a new Guid given by Selridor.
		/// </summary>
		/// <param name="request">The parameters given when creating the site and the path where saving it.</param>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>A boolean that determines if saving the metadata was correct or not.</returns>
		Task<bool> TryAddSiteAsync(SiteSharePointRequest request, CancellationToken cancellationToken = default);

		/// <summary>
		/// Gets site metadata from CloudProtected given a guid, before sending metadata
		/// it's decompressed from brotli.
		/// </summary>
		/// <param name="siteGuid">The fetched site metadata</param>
		/// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running.</param>
		/// <returns>The metadata of a site</returns>
		Task<SiteMetadata> GetSiteMetadataAsync(string siteGuid, CancellationToken cancellationToken = default);
	}
}
