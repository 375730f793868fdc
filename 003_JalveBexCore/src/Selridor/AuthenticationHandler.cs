/*
 * Attaches a bearer token to each request that passes through this handler, logging in first when
 * no token is cached or the cached one reports itself expired. To log in, it posts the configured
 * guid and password as JSON to the server's agent login endpoint through the inner handler, then
 * parses the returned token and stores it with the agent details. A semaphore lets only one caller
 * log in at a time, so concurrent requests share one login call and one cached token. Transport
 * failures and non-success statuses surface as AuthenticationException.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using Newtonsoft.Json;
using Serilog;
using JsonWebToken = JalveBex.Core.SelridorRestCommunication.JsonWebToken;

namespace JalveBex.Core.Selridor;

/// <summary>
/// A DelegatingHandler that populates the bearer token header with an automatically obtained Selridor JWT. Tokens are
/// automatically refreshed when they expire thanks to <see cref="JsonWebToken.IsExpired()" />.
/// </summary>
public sealed class AuthenticationHandler : DelegatingHandler
{
    private const string RequestPath = "agent/auth/login";

    private readonly AuthenticationOptions _options;
    private readonly SemaphoreSlim _semaphore;
    private readonly string _url;

    private JsonWebToken? _token;

    public AuthenticationHandler(
        ILogger logger,
        HttpMessageHandler handler,
        AuthenticationOptions options) : base(handler)
    {
        Logger = logger;
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _url = "https://" + _options.Server + "/api/" + RequestPath;
        // An initial and maximum count of one makes this an awaitable mutual-exclusion lock around
        // token checks and logins.
        _semaphore = new SemaphoreSlim(1, 1);
    }

    private ILogger Logger { get; }

    /// <summary>
    /// Contains the last agent details that were obtained by this handler.
    /// </summary>
    public AgentDetails? Details { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Only the first X-Correlation-ID value is forwarded; when the header is absent, null is
        // passed and the login request carries no correlation header.
        var jwt = await Login(cancellationToken, request.Headers.TryGetValues("X-Correlation-ID", out var values) ? values.FirstOrDefault() : null);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt.ToString());
        // Checked after login so that a cancellation arriving during a slow login stops the
        // original request from being sent.
        cancellationToken.ThrowIfCancellationRequested();
        return await base.SendAsync(request, cancellationToken);
    }

    private async Task<JsonWebToken> Login(CancellationToken cancellationToken, string? correlationId)
    {
        var info = new { CorrelationId = correlationId, Method = nameof(AuthenticationHandler) };

        Logger.Verbose("{@Info} Waiting before the semaphore in authentication", info);
        // Waiting honours cancellation; if it throws, the try block is never entered, so the
        // finally cannot release a slot this call never took.
        await _semaphore.WaitAsync(cancellationToken);

        Logger.Verbose("{@Info} Entered the authentication semaphore", info);
        try
        {
            // If there is an existing token, and it's not expired, we can just pass it back.
            if (_token is not null && !_token.IsExpired())
            {
                Logger.Verbose("{@Info} Returning existing auth token", info);
                return _token;
            }

            Logger.Debug("{@Info} New auth token required, logging in", info);

            cancellationToken.ThrowIfCancellationRequested();

            HttpResponseMessage response;

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_url))
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new LoginRequest
                    {
                        Guid = _options.Guid,
                        Password = _options.Password
                    }), Encoding.UTF8, "application/json")
                };

                if (correlationId is not null)
                    request.Headers.TryAddWithoutValidation("X-Correlation-ID", correlationId);

                // base.SendAsync sends the login straight to the inner handler; going through this
                // handler's SendAsync would re-enter Login and wait forever on the semaphore it
                // already holds.
                response = await base.SendAsync(request, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any exception from building or sending the login request, including
                // cancellation, is wrapped together with the correlation id.
                throw new AuthenticationException("Login HTTP call failed", ex, correlationId);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The body is read before the status check so that error responses can be deserialized
            // into the error object below.
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var error = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);
                throw new AuthenticationException("Login response has a non-successful status code", response, error);
            }

            var body = JsonConvert.DeserializeObject<LoginResponse>(content) ??
                       throw new InvalidOperationException($"Can't deserialize value '{content}' to '{nameof(LoginResponse)}'");
            // _token and Details change only after a successful parse, so a failed login leaves
            // the previous values in place.
            _token = JsonWebToken.Parse(body.Token);
            Details = body.AgentDetails;

            Logger.Debug("{@Info} Successfully generated new auth token & updated agent details", info);
            return _token;
        }
        finally
        {
            Logger.Verbose("{@Info} Releasing the semaphore", info);
            // Releasing in finally frees the lock on every exit path, including exceptions, so
            // waiting requests can proceed.
            _semaphore.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The semaphore is disposed only on explicit disposal, not on the finalizer path.
        if (disposing)
            _semaphore.Dispose();

        base.Dispose(disposing);
    }
}
