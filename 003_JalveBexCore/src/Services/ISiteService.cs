/*
 * Sends SharePoint sites and pages to Selridor, updates one site, streams the stored sites back,
 * and fetches site metadata.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Request.SharePoint;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.DTO.SharePointPage;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
public interface ISiteService
{
  /// <summary>
  /// Adds the SharePoint sites asynchronous.
  /// </summary>
  /// <param name="siteRequests">The site requests.</param>
  /// <param name="cancellationToken">The cancellation token.</param>
  /// <returns></returns>
  Task<bool> AddSharePointSitesAsync(IEnumerable<SharePointSiteRequest> siteRequests, CancellationToken cancellationToken = default);

  /// <summary>
  /// Takes a nullable token that defaults to null, while the add methods default to an empty
  /// CancellationToken.
  /// </summary>
  Task<bool> UpdateSharePointSiteAsync(string siteGuid, SharePointSiteRequest request, CancellationToken? token = null);

  IAsyncEnumerable<SharePointSiteResponse> GetSharePointSitesAsync(CancellationToken cancellationToken = default);

  /// <summary>
  /// The single-site add takes SiteSharePointRequest, a different type from the
  /// SharePointSiteRequest used by the bulk add and by update.
  /// </summary>
  Task<bool> AddSharePointSiteAsync(SiteSharePointRequest request, CancellationToken cancellationToken = default);

  /// <summary>
  /// Sends a sequence of page requests and returns one bool for the call.
  /// </summary>
  Task<bool> AddSharePointPagesAsync(IEnumerable<PageSharePointRequest> item, CancellationToken cancellationToken = default);

  Task<SiteMetadata> GetSiteMetadataAsync(string siteId, CancellationToken? cancellationToken = default);
}
