/*
 * Adds a Graph SDK request that downloads an item's raw content as bytes. The builder creates a
 * MessageValueRequest from its URL and client, and GetAsync sends a GET and returns the response
 * body.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class MessageValueRequest : BaseRequest, IMessageValueRequest
    {
        public MessageValueRequest(string requestUrl, IBaseClient client)
            : base(requestUrl, client)
        {
        }
        
        public Task<byte[]> GetAsync()
        {
             // Forwards to the overload below with CancellationToken.None, so this call cannot be
             // cancelled.
             return GetAsync(CancellationToken.None);
        }
        
        public async Task<byte[]> GetAsync(CancellationToken cancellationToken)
        {
            this.Method = HttpMethods.GET;
            
            byte[] responseByteArray = null;
            
            // ResponseContentRead buffers the whole body before the call returns, so the later
            // byte read works on content already received.
            HttpResponseMessage response = await SendRequestAsync(null, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

            try
            {
                // Throws HttpRequestException for a non-success status, so a failed response never
                // reaches the byte read.
                response.EnsureSuccessStatusCode();

                if (response.IsSuccessStatusCode)
                {
                    responseByteArray = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                }

                // A null result becomes InvalidOperationException, so callers get either bytes or
                // an exception, never null.
                return responseByteArray ?? throw new System.InvalidOperationException("Can't get message MIME");
            }
            finally
            {
                // Runs on success and on every throw, so the response is always disposed.
                response?.Dispose();
            }
        }
    }
    
    public class MessageValueRequestBuilder : OutlookItemRequestBuilder, IMessageValueRequestBuilder
    {
        public MessageValueRequestBuilder(string requestUrl, IBaseClient client) 
            : base(requestUrl, client)
        {
        }
        
        public IMessageValueRequest Request()
        {
            return new MessageValueRequest(this.AppendSegmentToRequestUrl(string.Empty), this.Client);
        }
    }
}
