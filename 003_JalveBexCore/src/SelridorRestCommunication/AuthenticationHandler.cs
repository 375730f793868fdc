/*
 * A delegating handler that puts a bearer token on each request it forwards. It logs in against
 * the server's agent login endpoint when there is no cached token or the cached one counts as
 * expired. SendAsync takes the correlation id from the outgoing request, gets a token from Login
 * and passes the request to the inner handler. Login runs behind a one-slot semaphore, so
 * concurrent requests share one login and then reuse the cached JsonWebToken. A successful login
 * also refreshes Details from the response.
 */
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.SelridorRestCommunication
{
    public sealed class AuthenticationHandler : DelegatingHandler
    {
        private readonly AuthenticationOptions _options;
        /// <summary>
        /// One slot, so at most one caller checks or refreshes _token at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly string _url;
        /// <summary>
        /// Null until the first successful login and replaced only on success, so after a failed
        /// login the next request tries again.
        /// </summary>
        private JsonWebToken _token;

        private const string RequestPath = "agent/auth/login";

        public AuthenticationHandler(ILogger logger, HttpMessageHandler handler, AuthenticationOptions options) : base(handler)
        {
            _semaphore = new SemaphoreSlim(1, 1);
            Logger = logger;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // Built once, with the scheme fixed to https, Server as the host part and api/
            // followed by RequestPath as the path.
            _url = $"https://{_options.Server}/api/{RequestPath}";
        }

        private ILogger Logger { get; }
        public AgentDetails Details { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Reuses the first X-Correlation-ID value of the caller's request so the login call
            // and its log entries can be matched to it; null when the header is absent.
            var correlationId = request.Headers.TryGetValues("X-Correlation-ID", out var correlations)
                ? correlations.FirstOrDefault()
                : null;

            var accessToken = await Login(cancellationToken, correlationId);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.ToString());

            // Checked again because Login may have waited on the semaphore or the network; a
            // cancellation at that point stops the request before it is sent.
            cancellationToken.ThrowIfCancellationRequested();
            return await base.SendAsync(request, cancellationToken);
        }

        private async Task<JsonWebToken> Login(CancellationToken cancellationToken, string? correlationId)
        {
            var info = new { CorrelationId = correlationId, Category = nameof(AuthenticationHandler) };

            Logger.Verbose("{@Info} Waiting before the semaphore in authentication", info);
            // Awaited outside the try: a cancelled wait throws without taking the slot, so finally
            // never releases a slot it did not hold.
            await _semaphore.WaitAsync(cancellationToken);
            Logger.Verbose("{@Info} Entered the authentication semaphore", info);
            try
            {
                // IsExpired counts a token as expired two minutes before its real expiry, which
                // leaves a margin for the request that reuses it.
                if (_token != null && !_token.IsExpired())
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

                    if (correlationId != null)
                    {
                        request.Headers.TryAddWithoutValidation("X-Correlation-ID", correlationId);
                    }

                    // base.SendAsync goes straight to the inner handler, so the login call does
                    // not re-enter this handler's SendAsync and carries no Authorization header.
                    response = await base.SendAsync(request, cancellationToken);
                }
                catch (Exception e)
                {
                    // Any exception from building or sending the login request, cancellation
                    // included, reaches the caller as AuthenticationException carrying the
                    // correlation id.
                    throw new AuthenticationException("Login HTTP call failed", e, correlationId);
                }

                cancellationToken.ThrowIfCancellationRequested();
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Error bodies are read as the RestResponseObject<ErrorResponse> envelope and
                    // handed to the exception together with the response.
                    var errorResponse = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);

                    throw new AuthenticationException("Login response has a non-successful status code", response, errorResponse);
                 }

                var jsonResponse = JsonConvert.DeserializeObject<LoginResponse>(content);

                // Parse throws when the token is blank or not three dot-separated parts; _token
                // and Details then keep their previous values.
                _token = JsonWebToken.Parse(jsonResponse.Token);
                Details = jsonResponse.AgentDetails;

                Logger.Debug($"{{@Info}} Successfully generated new auth token & updated agent details", info);

                return _token;
            }
            finally
            {
                Logger.Verbose("{@Info} Releasing the semaphore", info);
                // Runs on every exit path, including the early return and thrown exceptions, so
                // waiting requests are not blocked.
                _semaphore.Release();
            }
        }
    
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The semaphore is the only resource this class creates; the inner handler is left
                // to base.Dispose.
                _semaphore.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
