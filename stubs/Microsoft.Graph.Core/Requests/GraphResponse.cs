// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Microsoft.Graph
{
    /// <summary>A successful response with its status and headers, for callers that need more than the body.</summary>
    public class GraphResponse : IDisposable
    {
        public GraphResponse(IBaseRequest iBaseRequest, HttpResponseMessage httpResponseMessage)
        {
            BaseRequest = iBaseRequest;
            ResponseMessage = httpResponseMessage ?? throw new ArgumentNullException(nameof(httpResponseMessage));
        }

        internal HttpResponseMessage ResponseMessage { get; }

        public IBaseRequest BaseRequest { get; }

        public HttpStatusCode StatusCode => ResponseMessage.StatusCode;

        public HttpContent Content => ResponseMessage.Content;

        public HttpResponseHeaders HttpHeaders => ResponseMessage.Headers;

        public HttpResponseMessage ToHttpResponseMessage() => ResponseMessage;

        public void Dispose()
        {
            ResponseMessage.Dispose();
        }
    }

    /// <summary>A <see cref="GraphResponse"/> whose body deserializes to <typeparamref name="T"/>.</summary>
    public class GraphResponse<T> : GraphResponse
    {
        public GraphResponse(IBaseRequest iBaseRequest, HttpResponseMessage httpResponseMessage)
            : base(iBaseRequest, httpResponseMessage)
        {
        }

        public Task<T> GetResponseObjectAsync()
        {
            var serializer = BaseRequest?.Client?.HttpProvider?.Serializer ?? new Serializer();
            return Microsoft.Graph.BaseRequest.ReadResponseAsync<T>(ResponseMessage, serializer);
        }
    }
}
