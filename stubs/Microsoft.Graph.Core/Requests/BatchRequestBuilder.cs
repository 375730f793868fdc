// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    public interface IBatchRequestBuilder : IBaseRequestBuilder
    {
        IBatchRequest Request();
    }

    public interface IBatchRequest : IBaseRequest
    {
        Task<BatchResponseContent> PostAsync(BatchRequestContent batchRequestContent, CancellationToken cancellationToken = default);
    }

    /// <summary>Builds the request for <c>{baseUrl}/\$batch</c>.</summary>
    internal class BatchRequestBuilder : BaseRequestBuilder, IBatchRequestBuilder
    {
        public BatchRequestBuilder(string requestUrl, IBaseClient client)
            : base(requestUrl, client)
        {
        }

        public IBatchRequest Request()
        {
            return new BatchRequest(RequestUrl, Client);
        }
    }

    /// <summary>POSTs a <see cref="BatchRequestContent"/> and returns the split responses.</summary>
    internal class BatchRequest : BaseRequest, IBatchRequest
    {
        public BatchRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options = null)
            : base(requestUrl, client, options)
        {
        }

        public async Task<BatchResponseContent> PostAsync(BatchRequestContent batchRequestContent, CancellationToken cancellationToken = default)
        {
            if (batchRequestContent == null)
            {
                throw new ArgumentNullException(nameof(batchRequestContent));
            }

            Method = HttpMethods.POST;
            ContentType = CoreConstants.MimeTypeNames.Application.Json;
            var response = await SendRequestAsync(batchRequestContent, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            return new BatchResponseContent(response, new ResponseHandler(Client.HttpProvider.Serializer));
        }
    }
}
