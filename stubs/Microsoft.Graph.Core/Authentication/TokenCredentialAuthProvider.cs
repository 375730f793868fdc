// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;
using System.Net.Http.Headers;
using Azure.Core;

namespace Microsoft.Graph
{
    /// <summary>
    /// Gets a token from an Azure.Core <see cref="TokenCredential"/> for the given scopes (by default
    /// <c>{scheme}://{host}/.default</c> of the request) and sends it as a Bearer token.
    /// </summary>
    public class TokenCredentialAuthProvider : IAuthenticationProvider
    {
        private readonly TokenCredential tokenCredential;
        private readonly string[] scopes;

        public TokenCredentialAuthProvider(TokenCredential tokenCredential, IEnumerable<string> scopes = null)
        {
            this.tokenCredential = tokenCredential ?? throw new ArgumentNullException(nameof(tokenCredential));
            this.scopes = scopes?.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray() ?? Array.Empty<string>();
        }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            var requestScopes = scopes.Length > 0
                ? scopes
                : new[] { request.RequestUri != null && request.RequestUri.IsAbsoluteUri
                    ? $"{request.RequestUri.Scheme}://{request.RequestUri.Host}/.default"
                    : "https://graph.microsoft.com/.default" };

            var cancellationToken = request.GetRequestContext()?.CancellationToken ?? CancellationToken.None;
            var token = await tokenCredential.GetTokenAsync(new TokenRequestContext(requestScopes), cancellationToken).ConfigureAwait(false);
            request.Headers.Authorization = new AuthenticationHeaderValue(CoreConstants.Headers.Bearer, token.Token);
        }
    }
}
