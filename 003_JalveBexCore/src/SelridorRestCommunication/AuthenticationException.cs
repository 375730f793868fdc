/*
 * Exception for a failed authentication with the server that keeps diagnostic context in the
 * exception's Data dictionary. From a response it stores the HTTP status code, the first
 * X-Correlation-ID header value when that header is present, and the parsed error body. When
 * wrapping another exception it stores only the supplied correlation id.
 */
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using System;
using System.Linq;
using System.Net.Http;

namespace JalveBex.Core.SelridorRestCommunication
{
    public sealed class AuthenticationException : Exception
    {
        public AuthenticationException(string message, HttpResponseMessage response, RestResponseObject<ErrorResponse> content)
            : base(message)
        {
            Data["StatusCode"] = response.StatusCode;
            // TryGetValues simply leaves CorrelationId unset when the response has no such header.
            if (response.Headers.TryGetValues("X-Correlation-ID", out var values))
            {
                Data["CorrelationId"] = values.FirstOrDefault();
            }
            Data["Error"] = content;
        }

        public AuthenticationException(string message, Exception innerException, string correlationId)
            : base(message, innerException)
        {
            Data["CorrelationId"] = correlationId;
        }
        public AuthenticationException(string message) : base(message) { }
    }
}
