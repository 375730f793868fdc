// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net.Http;

namespace Microsoft.Graph
{
    /// <summary>
    /// Asks an <see cref="IAuthenticationProvider"/> to authenticate each request: its own provider,
    /// or else the authentication provider of the client that built the request.
    /// </summary>
    public class AuthenticationHandler : DelegatingHandler
    {
        public AuthenticationHandler(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
        }

        public AuthenticationHandler(IAuthenticationProvider authenticationProvider, HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            AuthenticationProvider = authenticationProvider;
        }

        public IAuthenticationProvider AuthenticationProvider { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var provider = AuthenticationProvider ?? request.GetRequestContext()?.Client?.AuthenticationProvider;
            if (provider != null && !request.ShouldSkipAuthentication())
            {
                await provider.AuthenticateRequestAsync(request).ConfigureAwait(false);
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
