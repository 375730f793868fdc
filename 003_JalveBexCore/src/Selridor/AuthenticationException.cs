/*
 * Exception for authentication failures that records diagnostic details in Exception.Data. The
 * response constructor stores the HTTP status code and the parsed error body, plus the first
 * X-Correlation-ID header value when that header is present. Another constructor keeps a given
 * correlation id alongside the inner exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using JalveBex.Core.Selridor.DTO.Response;

namespace JalveBex.Core.Selridor;

public sealed class AuthenticationException : Exception
{
    public AuthenticationException(string message, HttpResponseMessage response,
        RestResponseObject<ErrorResponse> content) : base(message)
    {
        Data["StatusCode"] = response.StatusCode;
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

    public AuthenticationException(string message) : base(message)
    {
    }
}
