/*
 * Maps a SharePoint site entity onto the site request model. It also extends a Graph sites request
 * builder so that its URL carries a "*" search query.
 */
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.Selridor.DTO.Request;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class SiteExtensions
{
    private const string SearchQueryParam = "?search=*";

    /// <summary>
    /// An empty Guid group id is sent as null, just like a missing one. A missing source id,
    /// display name or web URL throws while the arguments are being evaluated.
    /// </summary>
    public static SharePointSiteRequest ToSharePointSite(this SharePointSiteEntity site, string serviceConfigGuid) =>
        new(site.GroupId is not null && site.GroupId != Guid.Empty? site.GroupId.ToString() : null,
            site.ExternalParentSourceId,
            site.ExternalSourceId ?? throw new ArgumentException($"Required field '{nameof(SharePointSiteEntity.ExternalSourceId)}' cannot be null or whitespace"),
            site.DisplayName ?? throw new InvalidOperationException("Missing display name"),
            serviceConfigGuid,
            site.WebUrl ?? throw new InvalidOperationException("Missing weburl"),
            site.IsTeamSite);

    /// <summary>
    /// The query text is appended to the raw URL, so the URL must not carry a query string already.
    /// </summary>
    public static GraphServiceSitesCollectionRequestBuilder GetAllSites(this IGraphServiceSitesCollectionRequestBuilder builder) =>
        new(builder.RequestUrl + SearchQueryParam, builder.Client);
}
