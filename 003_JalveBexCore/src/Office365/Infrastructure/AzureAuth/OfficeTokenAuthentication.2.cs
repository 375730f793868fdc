/*
 * Fetches client-credential tokens over HTTP for either Graph or SharePoint and attaches them to
 * SharePoint client requests. The resource type chosen at construction picks the client id format,
 * the resource string and the token endpoint. SetClientAuthentication refreshes the token under a
 * lock, then subscribes a handler that adds a Bearer header to each executing web request of the
 * context. The token is reused until it is missing or within five minutes of expiry.
 */
using JalveBex.Core.Office365.DTO;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Serilog;
using System.Net.Http.Headers;
using System.Text;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth;

public class OfficeTokenAuthentication
{
    public enum ResourceType
    {
        Graph,
        SharePoint
    }

    /// <summary>
    /// Fixed principal id placed first in the SharePoint resource string.
    /// </summary>
    private const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";
    private const string SharePointDomain = "sharepoint.com";
    private readonly MSGraphConfig config;
    private readonly ResourceType _resourceType;
    private string _token;
    /// <summary>
    /// Serializes the check and the refresh of _token and Expiration so concurrent callers fetch at
    /// most one token at a time.
    /// </summary>
    private readonly object TokenLocker = new();
    private DateTime Expiration = DateTime.MinValue;

    public OfficeTokenAuthentication(MSGraphConfig msGraphConfig, string tenantName, bool isTenantAdmin,
        ResourceType resourceType = ResourceType.Graph)
    {
        _resourceType = resourceType;
        // The resource type is stored before this check; a null config stops construction with an
        // ArgumentException.
        if (msGraphConfig == null)
            throw new ArgumentException("config parameter cannot be null.");

        config = msGraphConfig;
        IsTenantAdmin = isTenantAdmin;
        TenantName = tenantName;
    }

    public bool IsTenantAdmin { get; set; }
    public string TenantName { get; }

    private string ClientId =>
        _resourceType switch
        {
            ResourceType.Graph => config.ClientId,
            // The client id format for SharePoint requests is {ClientId}@{TenantId}
            ResourceType.SharePoint => $"{config.ClientId}@{config.TenantId}",
            _ => config.ClientId
        };

    /// <summary>
    /// For SharePoint, TenantName abc with IsTenantAdmin true gives the principal, then
    /// /abc-admin.sharepoint.com@ and the tenant id; with false the -admin part is dropped.
    /// </summary>
    private string Resource =>
        _resourceType switch
        {
            ResourceType.Graph => config.GraphAddress,
            ResourceType.SharePoint =>
                $"{SharePointPrincipal}/{TenantName}{(IsTenantAdmin ? "-admin" : "")}.{SharePointDomain}@{config.TenantId}",
            _ => config.GraphAddress
        };

    private Uri RequestUri =>
        _resourceType switch
        {
            ResourceType.Graph => new Uri($"https://login.microsoftonline.com/{config.TenantId}/oauth2/token"),
            ResourceType.SharePoint => new Uri(
                $"https://accounts.accesscontrol.windows.net/{config.TenantId}/tokens/OAuth/2"),
            _ => new Uri($"https://login.microsoftonline.com/{config.TenantId}/oauth2/token")
        };

    private AuthToken GetAuthToken()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.Accept.Clear();

        var request = new HttpRequestMessage(HttpMethod.Post, RequestUri);
        // Form body for the client credentials grant; only the secret is URL-escaped, and a null
        // secret is sent as empty.
        var requestContent =
            $"grant_type=client_credentials&client_id={ClientId}&client_secret={Uri.EscapeDataString(config.ClientSecret ?? "")}&resource={Resource}";

        request.Content = new StringContent(requestContent, Encoding.UTF8,
            "application/x-www-form-urlencoded"); //CONTENT-TYPE header

        // Waits on the send and then on reading the body; a null deserialization result throws an
        // InvalidOperationException that quotes the response text.
        var t = client.SendAsync(request);
        t.Wait();
        var result = t.Result;
        var t2 = result.Content.ReadAsStringAsync();
        t2.Wait();
        var result2 = t2.Result;
        return JsonConvert.DeserializeObject<AuthToken>(result2) ??
               throw new InvalidOperationException("Can't deserialize value '" + result2 + "' to AuthToken");
    }

    public void SetClientAuthentication(ClientContext clientContext)
    {
        RefreshToken();
        // The handler reads _token when each request runs, so it sends whatever token RefreshToken
        // stored last.
        clientContext.ExecutingWebRequest += AuthenticationWebRequest;
    }

    private void RefreshToken()
    {
        lock (TokenLocker)
        {
            // Refreshes when no token is held or when the expiry falls within five minutes of now.
            if (string.IsNullOrEmpty(_token) || Expiration < DateTime.Now.AddMinutes(5))
            {
                var auth = GetAuthToken();
                _token = auth.Access_token;
                Expiration = auth.ExpirationDate;
            }
        }
    }

    private void AuthenticationWebRequest(object? sender, WebRequestEventArgs args)
    {
        // No refresh happens here; the header carries the token cached by the most recent
        // RefreshToken call.
        args.WebRequestExecutor.RequestHeaders.Add("Authorization", "Bearer " + _token);
    }
}
