/*
 * Builds batch requests bound to a fixed URL and Graph client; each Request() call returns a new
 * request object sharing both.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class GraphServiceBatchesCollectionRequestBuilder : BaseRequestBuilder, IGraphServiceBatchesCollectionRequestBuilder
    {
        public GraphServiceBatchesCollectionRequestBuilder(string requestUrl, Microsoft.Graph.IBaseClient client)
            : base(requestUrl, client)
        {
        }

        public IGraphServiceBatchesCollectionRequest Request()
        {
            return new GraphServiceBatchesCollectionRequest(this.RequestUrl, this.Client);
        }
    }
}
