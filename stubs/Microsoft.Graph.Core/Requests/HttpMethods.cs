// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.

namespace Microsoft.Graph
{
    /// <summary>
    /// HTTP verbs of a Graph request. The numeric values are the ones compiled into
    /// Microsoft.Graph 4.54.0 (GET = 0 ... DELETE = 4) and must not change.
    /// </summary>
    public enum HttpMethods
    {
        GET = 0,
        POST = 1,
        PATCH = 2,
        PUT = 3,
        DELETE = 4,
    }
}
