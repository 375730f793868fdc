// Replacement for Microsoft.Exchange.WebServices (not served here): only the members the agent calls, written from its callers.
// The wire between this library and the Microsoft 365 stand-in (stubs/M365, EwsEndpoints.cs serves it):
//
//   POST {ExchangeService.Url}            (https://outlook.office365.com/EWS/Exchange.asmx)
//   Authorization: Bearer <token>         (OAuthCredentials; a token of the stand-in with audience https://outlook.office365.com)
//   X-AnchorMailbox: ... and the other ExchangeService.HttpHeaders
//   Content-Type: application/json
//   { "operation": "GetItem", "impersonatedSmtp": "<ImpersonatedUserId.Id>", ...operation fields }
//
//   200 { "responses": [ { "result": "Success" | "Error", "errorCode": "<ServiceError name>", "errorMessage": "...", ...payload } ] }
//       one response per id for GetItem / CreateItem / UpdateItem / DeleteItem / GetFolder, one for the others.
//   401 / 403 (bad or missing token)  -> ServiceRequestException "(401) Unauthorized"
//   500 { "errorCode": "...", "errorMessage": "..." } (the request as a whole failed) -> ServiceResponseException
//   503 { "errorCode": "ErrorServerBusy", "backOffMilliseconds": n } -> ServerBusyException
//   other status                    -> ServiceRequestException
//
// Ids are the UniqueId strings; a folder id is { "id": "..." } or { "wellKnown": "Inbox", "mailbox": "smtp" }.
// A property set is { "base": "IdOnly" | "FirstClassProperties", "props": [names], "extended": [{ "tag", "type" }] }.
// An item or folder is { "type": "EmailMessage" | ..., "props": { "<property name>": value } } with only the loaded properties.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data;

internal sealed class EwsWire
{
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
    })
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    private readonly ExchangeService _service;

    public EwsWire(ExchangeService service)
    {
        _service = service;
    }

    internal sealed record CallResult(ServiceResult Result, ServiceError ErrorCode, string ErrorMessage, JsonObject Response);

    /// <summary>Sends one operation; gives one result per response (errors included), throws on transport errors.</summary>
    public async Task<IReadOnlyList<CallResult>> CallAsync(string operation, JsonObject request, CancellationToken cancellationToken)
    {
        if (_service.Url == null)
        {
            throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
        }

        if (_service.Credentials == null)
        {
            throw new ServiceLocalException("Credentials are required to make a service request.");
        }

        request["operation"] = operation;
        request["impersonatedSmtp"] = _service.ImpersonatedUserId?.Id;
        request["requestedServerVersion"] = _service.RequestedServerVersion.ToString();

        using var message = new HttpRequestMessage(HttpMethod.Post, _service.Url);
        message.Headers.TryAddWithoutValidation("Authorization", _service.Credentials.AuthorizationHeader);
        foreach (var header in _service.HttpHeaders)
        {
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        message.Content = new StringContent(request.ToJsonString(), Encoding.UTF8);
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

        HttpResponseMessage response;
        try
        {
            response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new ServiceRequestException($"The request failed. {e.Message}", e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ServiceRequestException("The request failed. The operation has timed out.", e);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonObject body = null;
            try
            {
                body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                // Not our JSON: reported below by status, or as a bad response.
            }

            if (response.StatusCode == HttpStatusCode.ServiceUnavailable && ParseError((string)body?["errorCode"]) == ServiceError.ErrorServerBusy)
            {
                throw new ServerBusyException((string)body["errorMessage"] ?? "The server cannot service this request right now. Try again later.",
                    (int?)body["backOffMilliseconds"] ?? 0);
            }

            // A request-level error of the service (unknown mailbox, bad impersonation...) is a response error.
            if (response.StatusCode == HttpStatusCode.InternalServerError && body?["errorCode"] is JsonValue requestError)
            {
                throw new ServiceResponseException(ParseError((string)requestError), (string)body["errorMessage"] ?? string.Empty);
            }

            if (!response.IsSuccessStatusCode)
            {
                var inner = body?["errorCode"] is JsonValue code
                    ? new ServiceResponseException(ParseError((string)code), (string)body["errorMessage"] ?? string.Empty)
                    : null;
                throw new ServiceRequestException(
                    $"The request failed. The remote server returned an error: ({(int)response.StatusCode}) {response.ReasonPhrase}.", inner);
            }

            if (body?["responses"] is not JsonArray responses)
            {
                throw new ServiceRequestException("The response received from the service didn't contain valid XML.");
            }

            return responses.Select(r =>
            {
                var o = r.AsObject();
                var result = Enum.TryParse<ServiceResult>((string)o["result"], out var parsed) ? parsed : ServiceResult.Error;
                return new CallResult(result, ParseError((string)o["errorCode"]), (string)o["errorMessage"] ?? string.Empty, o);
            }).ToList();
        }
    }

    /// <summary>Sends one operation that has one response; an error response is thrown.</summary>
    public async Task<JsonObject> CallSingleAsync(string operation, JsonObject request)
    {
        var results = await CallAsync(operation, request, CancellationToken.None).ConfigureAwait(false);
        if (results.Count == 0)
        {
            throw new ServiceRequestException("The response received from the service didn't contain a response message.");
        }

        var first = results[0];
        if (first.Result == ServiceResult.Error)
        {
            if (first.ErrorCode == ServiceError.ErrorServerBusy)
            {
                throw new ServerBusyException(first.ErrorMessage, (int?)first.Response["backOffMilliseconds"] ?? 0);
            }

            throw new ServiceResponseException(first.ErrorCode, first.ErrorMessage);
        }

        return first.Response;
    }

    internal static ServiceError ParseError(string code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return ServiceError.NoError;
        }

        return Enum.TryParse<ServiceError>(code, out var error) ? error : ServiceError.ErrorInternalServerError;
    }
}
