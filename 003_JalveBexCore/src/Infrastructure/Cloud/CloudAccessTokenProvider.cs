/*
 * Supplies the bearer token for outgoing API calls by logging the agent in with its configured
 * GUID and password and caching the returned JSON web token until it expires. It is both a message
 * handler and a token provider: the login POST goes through base.SendAsync, so it goes to the
 * wrapped inner handler. Each call either returns the cached token or performs one login, replaces
 * the cache and returns the new token's string form. Transport failures and non-success login
 * responses surface as AuthenticationException.
 */
using System.Net.Http.Headers;
using System.Text;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using Microsoft.Kiota.Abstractions.Authentication;
using Newtonsoft.Json;
using Serilog;
using JsonWebToken = JalveBex.Core.SelridorRestCommunication.JsonWebToken;

namespace JalveBex.Core.Infrastructure.Cloud;

#pragma warning disable SA1402
internal class CloudAccessTokenProvider : DelegatingHandler, IAccessTokenProvider
#pragma warning restore SA1402
{
    /// <summary>
    /// Cached token; null until the first successful login, then replaced by each login that
    /// follows an expiry.
    /// </summary>
    private JsonWebToken? _token;

    private readonly AuthenticationOptions _options;

    /// <inheritdoc/>
    public AllowedHostsValidator AllowedHostsValidator { get; }

    private ILogger Logger { get; }

    public CloudAccessTokenProvider(ILogger logger, HttpMessageHandler handler, AuthenticationOptions options) : base(handler)
    {
        _options = options;
        AllowedHostsValidator = new AllowedHostsValidator(null);
        Logger = logger;
    }

    public async Task<string> GetAuthorizationTokenAsync(
        Uri uri,
        Dictionary<string, object>? additionalAuthenticationContext = null,
        CancellationToken token = default)
    {
            const string? correlationId = null;
            var info = new { correlationId, source = "CloudAccessTokenProvider" };

            try
            {
                // The cache is reused while IsExpired is false; an absent or expired token falls
                // through to a fresh login.
                if (_token is not null && !_token.IsExpired())
                {
                    Logger.Verbose("{@Info} Returning existing auth token", info);

                    return _token.ToString();
                }

                Logger.Debug("{@Info} New auth token required, logging in", info);

                // Cancellation is checked before the login is sent and again after the response
                // arrives, before its body is read.
                token.ThrowIfCancellationRequested();

                HttpResponseMessage response;

                try
                {
                    var request = new HttpRequestMessage(
                        HttpMethod.Post,
                        $"https://{_options.Server}/api/agent/auth/login")
                    {
                        Content = new StringContent(
                            JsonConvert.SerializeObject(
                                new LoginRequest
                                {
                                    Guid = _options.Guid,
                                    Password = _options.Password
                                }),
                            Encoding.UTF8,
                            "application/json")
                    };

                    if (correlationId is not null)
                    {
                        request.Headers.TryAddWithoutValidation("X-Correlation-ID", correlationId);
                    }

                    // Sends through the inner handler; any exception here, including cancellation
                    // during the send, is rewrapped as AuthenticationException.
                    response = await base.SendAsync(request, token);
                }
                catch (Exception e)
                {
                    throw new AuthenticationException(
                        message: "Login HTTP call failed",
                        innerException: e,
                        correlationId: correlationId
                    );
                }

                token.ThrowIfCancellationRequested();

                var content = await response.Content.ReadAsStringAsync(token);
                if (!response.IsSuccessStatusCode)
                {
                    // For a failed login the body is read as an error envelope and attached to the
                    // exception together with the response.
                    var error = JsonConvert.DeserializeObject<RestResponseObject<ErrorResponse>>(content);

                    throw new AuthenticationException(
                        message: "Login response has a non-successful status code",
                        response: response,
                        content: error
                    );
                }

                var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(content);
                // A body such as the JSON literal null deserializes to null and is rejected here.
                if (loginResponse is null)
                {
                    throw new ArgumentNullException(nameof(loginResponse));
                }

                // The cache is assigned only after parsing succeeds, so a parse failure leaves the
                // previous token in place.
                _token = JsonWebToken.Parse(loginResponse.Token);



                Logger.Debug("{@Info} Successfully generated new auth token & updated agent details", info);

                return _token.ToString();
            }
            finally
            {
                // Runs on every exit path, including the exceptions thrown above.
                Logger.Verbose(
                    "{@Info} Releasing the semaphore",
                    new { correlationId, source = "CloudAccessTokenProvider" });
            }
    }
}
