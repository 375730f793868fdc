/*
 * Creates a CloudClient for a base URL. A request adapter gets bearer tokens from one token
 * provider, made on the first call and reused on later calls. Its HttpClient wraps a fresh handler
 * from the handler factory in ServerExceptionsDelegatingHandler. When a task guid is given,
 * requests also carry it as a header.
 */
using JalveBex.Core.Cloud;
using JalveBex.Core.Infrastructure.Cloud;
using JalveBex.Core.Infrastructure.Injection;
using JalveBex.Core.Selridor;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Serilog;
using HttpHeaderKey = JalveBex.Core.SelridorRestCommunication.HttpHeaderKey;

namespace JalveBex.Core.Infrastructure.Services;

/// <summary>
/// Builds the Kiota client of the management server: requests carry the agent's bearer token, and
/// an error answer is thrown as a <see cref="Exceptions.ServerException" />.
/// </summary>
public sealed class CloudClientFactory(AuthenticationOptions options, HttpMessageHandlerFactory handlerFactory)
{
    public delegate CloudClient Factory(string baseUrl, string? taskGuid, ILogger logger);

    private CloudAccessTokenProvider? _tokenProvider;

    public CloudClient Create(string baseUrl, string? taskGuid, ILogger logger)
    {
        // The provider keeps the logger and handler of the first call, so a later call with
        // another task guid or logger still reuses that first provider.
        var tokenProvider = _tokenProvider ??= new CloudAccessTokenProvider(logger, handlerFactory(taskGuid), options);
        var httpClient = new HttpClient(new ServerExceptionsDelegatingHandler { InnerHandler = handlerFactory(taskGuid) });
        // A null or empty task guid adds no header.
        if (!string.IsNullOrEmpty(taskGuid))
        {
            httpClient.DefaultRequestHeaders.Add(HttpHeaderKey.JALVEBEX_TASK_GUID, taskGuid);
        }

        var adapter = new HttpClientRequestAdapter(new CloudBearerTokenAuthenticationProvider(tokenProvider),
            httpClient: httpClient)
        {
            BaseUrl = baseUrl
        };
        return new CloudClient(adapter);
    }
}
