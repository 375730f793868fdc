/*
 * Sends Microsoft Graph JSON batch requests through the shared Graph client and builds relative
 * drive-item URLs that can be placed inside such a batch. The URL methods use the Graph SDK
 * request builders only to compose a RequestUrl and issue no request. ExtractUrlPath then cuts off
 * the host and the API version segment taken from the client's base URL. Dispose holds no
 * resources and does nothing.
 */
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.DTO.Graph;
using GraphApi = Microsoft.Graph;
using Microsoft.Graph;
using System;
using System.Threading.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

public class BatchProvider : ExchangeProvider<Batch>, IBatchProvider
{
    public delegate IBatchProvider Factory(ILogger logger, IMSGraphProvider graphProvider);
    private readonly IMSGraphProvider _graphProvider;

    public BatchProvider(ILogger logger, IMSGraphProvider graphProvider): base(logger)
    {
        _graphProvider = graphProvider;
    }

    /// <summary>
    /// Rejects a null body up front, then awaits the typed batch SendAsync on a fresh batch request
    /// and returns its response unchanged.
    /// </summary>
    public async Task<BatchResponse<TKey, TType>> Send<TKey, TType>(BatchRequest<TKey, TType> body)
    {
        if (body == null)
        {
            throw new ArgumentNullException(nameof(body));
        }

        var result = await _graphProvider.GraphClient.Batches()
        .Request()
        .SendAsync<TKey, TType>(body);

        return result;
    }

    public string GetUrlForDriveItemByPath(string userId, string path, string? driveId = null, string? siteId = null)
    {
        // A non-null siteId selects the site drive, indexed by driveId; otherwise the user's own
        // drive is used and driveId is ignored.
        string url = siteId != null
            ? _graphProvider.GraphClient.Sites[siteId].Drives[driveId].Root.ItemWithPath(path).RequestUrl
            : _graphProvider.GraphClient.Users[userId].Drive.Root.ItemWithPath(path).RequestUrl;

        return ExtractUrlPath(url);
    }

    /// <summary>
    /// Checks run in order: site drive first, then the user drive under parentId. With neither, the
    /// filename becomes a path from the user's drive root.
    /// </summary>
    public string GetUrlForDriveItemByParentId(string userId, string parentId, string filename, string? driveId = null, string? siteId = null)
    {
        if (siteId != null)
        {
            return ExtractUrlPath(_graphProvider.GraphClient.Sites[siteId].Drives[driveId].Items[parentId].ItemWithPath(filename).RequestUrl);
        }

        if (parentId != null)
        {
            return ExtractUrlPath(_graphProvider.GraphClient.Users[userId].Drive.Items[parentId].ItemWithPath(filename).RequestUrl);
        }
            
        return GetUrlForDriveItemByPath(userId, filename, driveId, siteId);
    }

    private string ExtractUrlPath(string url)
    {
        var apiVersion = new Uri(_graphProvider.GraphClient.BaseUrl).Segments.LastOrDefault();
        if (apiVersion == null)
        {
            throw new ArgumentException("Can't find graph version");
        }

        var pathAndQueryUri = new Uri(url).PathAndQuery;
        // IndexOf matches the first occurrence, so the version text must not appear earlier in the
        // path.
        var index = pathAndQueryUri.IndexOf(apiVersion);
        if (index > 0)
        {
            pathAndQueryUri = pathAndQueryUri.Substring(index + apiVersion.Length);
        }

        return pathAndQueryUri;
    }


    public void Dispose()
    {

    }
}
