/*
 * Turns two kinds of failed HTTP responses into exceptions as they come back up the handler chain.
 * Successful responses and other error statuses pass through unchanged; a 400 becomes
 * ServerException when its body parses as an ErrorResponse, and a 416 always ends in an exception
 * after its Range header is checked.
 */
using System.Net;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Selridor.DTO.Response;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace JalveBex.Core.Infrastructure.Cloud;

internal class ServerExceptionsDelegatingHandler : DelegatingHandler
{
    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        return response.StatusCode switch
        {
            HttpStatusCode.BadRequest => await HandleBadRequestAsync(response, cancellationToken),
            HttpStatusCode.RequestedRangeNotSatisfiable => HandleRangeNotSatisfable(response),
            _ => response
        };
    }


    /// <summary>
    /// Any read or parse failure, or a null result, returns the original response, so the caller
    /// still sees the 400.
    /// </summary>
    private static async Task<HttpResponseMessage> HandleBadRequestAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        ErrorResponse? errorResponse;

        try
        {
            errorResponse =
                JsonConvert.DeserializeObject<ErrorResponse>(
                    await response.Content.ReadAsStringAsync(cancellationToken));
        }
        catch
        {
            return response;
        }

        return errorResponse is null ? response : throw new ServerException(errorResponse.ErrorCode, errorResponse);
    }


    /// <summary>
    /// Expects exactly one Range value of the form 'bytes from-to', where either bound may be
    /// empty. For 'bytes 100-' the parts are 'bytes' and '100-', giving from 100 and to null;
    /// 'bytes 0-99/1000' fails because '99/1000' is not a number.
    /// </summary>
    private static HttpResponseMessage HandleRangeNotSatisfable(
        HttpResponseMessage response)
    {
        // Empty text means an open bound and gives null; anything TryParse rejects throws.
        long? GetLongValue(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }

            if (!Int64.TryParse(value, out var longValue))
            {
                throw new InvalidOperationException($"Incorrect long value '{value}'");
            }

            return longValue;
        }


        if (!response.Headers.TryGetValues("Range", out var rangeValues))
        {
            throw new InvalidOperationException("Missing header 'Range'");
        }

        var xRange = rangeValues.ToList();

        if (xRange.Count != 1)
        {
            throw new InvalidOperationException($"Incorrect range value '{String.Join(" ", xRange)}'");
        }

        var rangeValue = xRange[0];
        var parts = rangeValue.Split(" ");

        if (parts.Length < 2)
        {
            throw new InvalidOperationException($"Invalid value '{rangeValue}'");
        }

        var rangeType = parts[0];
        var rangeData = parts[1];

        if (rangeType != "bytes")
        {
            throw new NotImplementedException($"Range '{rangeType}' is not supported");
        }

        var dataParts = rangeData.Split("-");

        if (dataParts.Length != 2)
        {
            throw new InvalidOperationException($"Invalid range '{rangeData}'");
        }

        var from = GetLongValue(dataParts[0]);
        var to = GetLongValue(dataParts[1]);

        // The built value is discarded; an exception from its constructor propagates instead of
        // RangeException.
        var _ = new RangeHeaderValue(from, to);

        throw new RangeException();
    }
}
