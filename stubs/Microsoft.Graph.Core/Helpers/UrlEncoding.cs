// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Text;

namespace Microsoft.Graph
{
    internal static class UrlEncoding
    {
        /// <summary>
        /// Percent-encodes a query name or value, leaving unreserved characters and the OData
        /// punctuation that is legal in a query (<c>$ ' ( ) , : @ / ! * ;</c>) readable.
        /// </summary>
        public static string EncodeQueryComponent(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder(value.Length);
            foreach (var b in Encoding.UTF8.GetBytes(value))
            {
                var c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                    "-_.~$'(),:@/!*;".IndexOf(c) >= 0)
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append('%').Append(b.ToString("X2"));
                }
            }

            return builder.ToString();
        }
    }

    internal static class HttpHeaderNames
    {
        private static readonly HashSet<string> ContentHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Allow", "Content-Disposition", "Content-Encoding", "Content-Language", "Content-Length",
            "Content-Location", "Content-MD5", "Content-Range", "Content-Type", "Expires", "Last-Modified",
        };

        public static bool IsContentHeader(string name) => name != null && ContentHeaders.Contains(name);
    }
}
