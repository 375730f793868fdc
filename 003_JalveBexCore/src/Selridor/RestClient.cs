/*
 * Builds every request in CreateRequest, sends it through an HttpClient over a handler chain the
 * caller supplies, and turns the reply into a RestResponseObject. SendRequestWithRestResponseAsync
 * deserializes a success body into the response type, or reads the error body with ReadError and
 * stores its code. A failed status without a readable error throws through
 * EnsureSuccessStatusCode. GetStreamAsync skips both the 401 retry and the error parsing. Details
 * searches the handler chain for an AuthenticationHandler.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services.Api;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Selridor;

/// <summary>
/// JSON client of the management server: every call goes to https://{server}/api/{url}. A success
/// carries the DTO itself as its body; an error is an HTTP status of 400 or above whose body is an
/// <see cref="ErrorResponse" />. A 401 is sent once more.
/// </summary>
public sealed class RestClient : IRestClient
{
    public delegate IRestClient WithHandler(string server, ILogger logger, Func<HttpMessageHandler> handlerFactory);

    public delegate IRestClient Factory(string server, ILogger logger);

    private readonly HttpClient _client;
    private readonly HttpMessageHandler _handler;
    private readonly string _server;

    public RestClient(string server, ILogger logger, HttpMessageHandler handler)
    {
        // An empty server would leave no host in the URI that CreateRequest builds, so it is
        // refused here.
        if (string.IsNullOrEmpty(server))
        {
            throw new ArgumentException("Server property cannot be empty");
        }

        _server = server;
        _handler = handler;
        Logger = logger;
        // The handler belongs to the caller and outlives this client.
        _client = new HttpClient(handler, false) { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>
    /// The factory is called once, and the handler it returns serves the client for its whole life.
    /// </summary>
    public RestClient(string server, ILogger logger, Func<HttpMessageHandler> handlerFactory)
        : this(server, logger, handlerFactory())
    {
    }

    private ILogger Logger { get; }

    /// <summary>
    /// Known only when the requests pass an <see cref="AuthenticationHandler" />, after its login.
    /// </summary>
    public AgentDetails Details => FindAuthenticationHandler()?.Details;

    /// <summary>
    /// Kept on the client and copied into every request that CreateRequest builds.
    /// </summary>
    public Dictionary<string, string> AdditionalHttpHeaders { get; set; } = new();

    public async Task<Stream> GetStreamAsync(string url, HttpMethod method, CancellationToken cancellationToken)
    {
        var request = CreateRequest(url, method, null, null);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
        // rather than buffered. Any non-2xx status throws HttpRequestException.
        var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    public Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(string url,
        HttpMethod method, TRequest requestBody = default, CancellationToken cancellationToken = default)
    {
        return SendRequestWithRestResponseAsync<TRequest, TResponse>(url, method, requestBody, null, cancellationToken);
    }

    public async Task<RestResponseObject<TResponse>> SendRequestWithRestResponseAsync<TRequest, TResponse>(string url,
        HttpMethod method, TRequest requestBody, Dictionary<string, string> headers, CancellationToken cancellationToken)
    {
        var result = new RestResponseObject<TResponse>();
        var response = await SendAsync(url, method, requestBody, headers, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            // A blank success body gives default content, for example null for a reference type,
            // instead of a parse error.
            result.Content = string.IsNullOrWhiteSpace(content) ? default : JsonConvert.DeserializeObject<TResponse>(content);
            result.ErrorCode = 0;
            return result;
        }

        var error = ReadError(content);
        // The status is not a success here, so EnsureSuccessStatusCode always throws, and the
        // lines below run only with a parsed error.
        if (error == null)
        {
            Logger.Error("Webrequest error url: {Url}, Method: {Method}, Error Status Code: {StatusCode}", url,
                method.Method, response.StatusCode);
            response.EnsureSuccessStatusCode();
        }

        Logger.Error("Webrequest error url: {Url}, Method: {Method}, Error code: {ErrorCode}, Error details: {Details}",
            url, method.Method, error!.ErrorCode, error.Content?.Details);
        result.ErrorCode = error.ErrorCode;
        result.ErrorResponse = error;
        return result;
    }

    public Task<RestResponseObject<ErrorResponse>> PostWithErrorResponseAsync(string url, CancellationToken cancellationToken)
    {
        // ErrorResponse serves as the type for both outcomes, so a success body is also read into
        // it as Content.
        return SendRequestWithRestResponseAsync<object, ErrorResponse>(url, HttpMethod.Post, null, null, cancellationToken);
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    private async Task<HttpResponseMessage> SendAsync<TRequest>(string url, HttpMethod method, TRequest requestBody,
        Dictionary<string, string> headers, CancellationToken cancellationToken)
    {
        var response = await _client.SendAsync(CreateRequest(url, method, requestBody, headers), cancellationToken);
        // The retry builds a new message because an HttpRequestMessage cannot be sent twice. The
        // retry's response is returned whatever its status.
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The token was refused: the request is sent once more.
        return await _client.SendAsync(CreateRequest(url, method, requestBody, headers), cancellationToken);
    }

    private HttpRequestMessage CreateRequest(string url, HttpMethod method, object requestBody,
        Dictionary<string, string> headers)
    {
        var request = new HttpRequestMessage(method, new Uri($"https://{_server}/api/{url}"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Remove before Add makes the last value for a name win, so a per-call header overrides an
        // additional header of the same name.
        foreach (var header in AdditionalHttpHeaders.Concat(headers ?? new Dictionary<string, string>()))
        {
            request.Headers.Remove(header.Key);
            request.Headers.Add(header.Key, header.Value);
        }

        // Each message gets a fresh ID, so a 401 retry carries a different one from the first try.
        request.Headers.Add("X-Correlation-ID", Guid.NewGuid().ToString());

        if (requestBody != null)
        {
            // A null requestBody gives no content at all; otherwise Newtonsoft serializes it with
            // default settings as UTF-8 JSON.
            request.Content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
        }

        return request;
    }

    private ErrorResponse ReadError(string content)
    {
        try
        {
            var error = JsonConvert.DeserializeObject<ErrorResponse>(content);
            // A body that parses but has no Content is treated the same as one that is not JSON.
            return error?.Content != null ? error : null;
        }
        catch (JsonException e)
        {
            Logger.Error(e, "Error response is not JSON: {Content}", content);
            return null;
        }
    }

    private AuthenticationHandler FindAuthenticationHandler()
    {
        var handler = _handler;
        // Walks inward through the DelegatingHandler chain and stops at the first handler that is
        // not one. It returns null when no AuthenticationHandler comes before that point.
        while (handler is DelegatingHandler delegating)
        {
            if (delegating is AuthenticationHandler authenticationHandler)
            {
                return authenticationHandler;
            }

            handler = delegating.InnerHandler;
        }

        return null;
    }
}
