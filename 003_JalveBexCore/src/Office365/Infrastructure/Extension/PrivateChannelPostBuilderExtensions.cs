/*
 * Sends a channel-creation POST whose body is a JSON string prepared in advance. It reuses the
 * URL, client and query options of an existing channels collection request.
 */
using System.Net.Http;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class PrivateChannelPostBuilderExtensions
{
    public static async Task<Channel> AddAsync(this ITeamChannelsCollectionRequest collectionRequest, string jsonModel, CancellationToken cancellationToken)
    {
        // A new request is built instead of changing the given one, so the caller's request keeps
        // its own method and content type.
        var newRequest = new TeamChannelsCollectionRequest(
            collectionRequest.RequestUrl,
            collectionRequest.Client,
            collectionRequest.QueryOptions)
        {
            Method = HttpMethods.POST,
            ContentType = "application/json"
        };
      
        // The response content is read in full and deserialized as the created Channel.
        return await newRequest.SendAsync<Channel>(jsonModel, cancellationToken, HttpCompletionOption.ResponseContentRead);
    }
}
