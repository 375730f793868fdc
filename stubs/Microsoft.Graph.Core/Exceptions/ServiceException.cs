// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Microsoft.Graph
{
    /// <summary>
    /// A failed Graph call: the service's error body (<c>{"error":{"code","message",...}}</c>) as
    /// <see cref="Error"/>, with the HTTP status, the response headers and the raw body.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : this(error, null, default, null, innerException)
        {
        }

        public ServiceException(Error error, HttpResponseHeaders responseHeaders, HttpStatusCode statusCode, Exception innerException = null)
            : this(error, responseHeaders, statusCode, null, innerException)
        {
        }

        public ServiceException(Error error, HttpResponseHeaders responseHeaders, HttpStatusCode statusCode, string rawResponseBody, Exception innerException = null)
            : base(error?.ToString(), innerException)
        {
            Error = error;
            ResponseHeaders = responseHeaders;
            StatusCode = statusCode;
            RawResponseBody = rawResponseBody;
        }

        public Error Error { get; private set; }

        public HttpResponseHeaders ResponseHeaders { get; private set; }

        public HttpStatusCode StatusCode { get; private set; }

        public string RawResponseBody { get; private set; }

        /// <summary>True when the error code, or the code of any nested inner error, equals <paramref name="errorCode"/> (ignoring case).</summary>
        public bool IsMatch(string errorCode)
        {
            if (string.IsNullOrEmpty(errorCode))
            {
                throw new ArgumentException("errorCode cannot be null or empty", nameof(errorCode));
            }

            for (var current = Error; current != null; current = current.InnerError)
            {
                if (string.Equals(current.Code, errorCode, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            if (StatusCode != default)
            {
                builder.Append("Status Code: ").Append(StatusCode).AppendLine();
            }

            builder.Append(base.ToString());
            return builder.ToString();
        }

        /// <summary>Reads an error response (and disposes it) into an exception.</summary>
        internal static async Task<ServiceException> FromResponseAsync(HttpResponseMessage response)
        {
            string body = null;
            try
            {
                if (response.Content != null)
                {
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                body = null;
            }

            var error = ParseError(body) ?? new Error
            {
                Code = ErrorCodes.GeneralException,
                Message = $"Unexpected exception returned from the service. Status code: {(int)response.StatusCode} {response.ReasonPhrase}",
            };

            if (response.Headers.TryGetValues("client-request-id", out var clientRequestIds))
            {
                error.ClientRequestId = clientRequestIds.FirstOrDefault();
            }

            var exception = new ServiceException(error, response.Headers, response.StatusCode, body);
            response.Dispose();
            return exception;
        }

        internal static Error ParseError(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(body, Serializer.DefaultOptions);
                return errorResponse?.Error;
            }
            catch (JsonException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }
    }
}
