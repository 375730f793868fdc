// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>Turns an HTTP response into an object.</summary>
    public interface IResponseHandler
    {
        Task<T> HandleResponse<T>(HttpResponseMessage response);
    }

    /// <summary>Deserializes a JSON response body with a serializer (no body gives the default value).</summary>
    public class ResponseHandler : IResponseHandler
    {
        private readonly ISerializer serializer;

        public ResponseHandler(ISerializer serializer)
        {
            this.serializer = serializer ?? new Serializer();
        }

        public Task<T> HandleResponse<T>(HttpResponseMessage response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            return BaseRequest.ReadResponseAsync<T>(response, serializer);
        }
    }
}
