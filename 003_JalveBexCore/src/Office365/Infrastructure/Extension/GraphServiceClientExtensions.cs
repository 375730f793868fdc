/*
 * Adds a Batches extension to GraphServiceClient that returns a batch request builder bound to the
 * same client, with "/$batch" appended to the client's base URL.
 */
using JalveBex.Core.Office365.DTO.Graph;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class GraphServiceClientExtensions
{
    public static IGraphServiceBatchesCollectionRequestBuilder Batches(this GraphServiceClient client)
    {
        return new GraphServiceBatchesCollectionRequestBuilder(
            client.BaseUrl + "/$batch",
            client);
    }
}
