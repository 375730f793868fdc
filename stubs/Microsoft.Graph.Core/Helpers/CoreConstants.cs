// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>Constant names used on the wire.</summary>
    public static class CoreConstants
    {
        public static class Headers
        {
            public const string Bearer = "Bearer";
            public const string ClientRequestId = "client-request-id";
            public const string ContentRange = "Content-Range";
        }

        public static class MimeTypeNames
        {
            public static class Application
            {
                public const string Json = "application/json";
                public const string Stream = "application/octet-stream";
            }
        }

        public static class Serialization
        {
            public const string ODataType = "@odata.type";
            public const string ODataNextLink = "@odata.nextLink";
            public const string ODataDeltaLink = "@odata.deltaLink";
        }

        public static class BatchRequest
        {
            public const int MaxNumberOfRequests = 20;
        }
    }

    /// <summary>Error codes this library puts into <see cref="Error.Code"/> for failures it detects itself.</summary>
    internal static class ErrorCodes
    {
        public const string GeneralException = "generalException";
        public const string InvalidRequest = "invalidRequest";
        public const string Timeout = "timeout";
        public const string MaximumValueExceeded = "MaximumValueExceeded";
    }
}
