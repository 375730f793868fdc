// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.

namespace Microsoft.Graph
{
    /// <summary>The service root, credentials and transport shared by all requests of a client.</summary>
    public interface IBaseClient
    {
        IAuthenticationProvider AuthenticationProvider { get; }

        string BaseUrl { get; }

        IHttpProvider HttpProvider { get; }
    }
}
