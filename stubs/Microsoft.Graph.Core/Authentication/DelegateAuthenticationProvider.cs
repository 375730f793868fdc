// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    /// <summary>Authenticates each request by calling a caller-supplied delegate.</summary>
    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return AuthenticateRequestAsyncDelegate != null
                ? AuthenticateRequestAsyncDelegate(request)
                : Task.CompletedTask;
        }
    }
}
