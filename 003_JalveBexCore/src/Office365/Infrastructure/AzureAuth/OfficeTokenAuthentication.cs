/*
 * Obtains client-secret tokens for either Graph or SharePoint by posting a form-encoded client
 * credentials request. The resource type, fixed at construction, chooses the client id format, the
 * resource string and the token endpoint. SetClientAuthentication refreshes the cached token under
 * a lock, then hooks ExecutingWebRequest so that each request carries that cached token.
 */
using JalveBex.Core.Office365.DTO;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth
{
    public class OfficeTokenAuthentication : IClientAuthentication
    {
        /// <summary>
        /// Constant first part of the SharePoint resource string.
        /// </summary>
        private const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";
        private const string SharePointDomain = "sharepoint.com";
        private readonly ResourceType _resourceType;

        private readonly MSGraphConfig config;
        private string? _token;
        private readonly object TokenLocker = new();
        private DateTime Expiration = DateTime.MinValue;

        /// <summary>
        /// The resource type defaults to Graph. A null config raises ArgumentException after the
        /// resource type is stored.
        /// </summary>
        public OfficeTokenAuthentication(MSGraphConfig msGraphConfig, string tenantName, bool isTenantAdmin,
            ResourceType resourceType = ResourceType.Graph)
        {
            _resourceType = resourceType;

            if (msGraphConfig == null)
            {
                throw new ArgumentException("config parameter cannot be null.");
            }

            config = msGraphConfig;
            IsTenantAdmin = isTenantAdmin;
            TenantName = tenantName;
        }

        public bool IsTenantAdmin { get; set; }

        public string TenantName { get; private set; }

        /// <summary>
        /// In SharePoint mode the client id is sent as "clientId@tenantId".
        /// </summary>
        private string ClientId => _resourceType switch
        {
            ResourceType.SharePoint => $"{config.ClientId}@{config.TenantId}",
            _ => config.ClientId
        };

        /// <summary>
        /// For example, with tenant name "t" and the admin flag set, this yields
        /// "&lt;principal&gt;/t-admin.sharepoint.com@&lt;tenantId&gt;". In Graph mode it is the
        /// configured Graph address.
        /// </summary>
        private string Resource => _resourceType switch
        {
            ResourceType.SharePoint => $"{SharePointPrincipal}/{TenantName}{(IsTenantAdmin ? "-admin" : "")}.{SharePointDomain}@{config.TenantId}",
            _ => config.GraphAddress
        };

        /// <summary>
        /// SharePoint mode uses the access control service endpoint; Graph mode uses the tenant's
        /// OAuth2 token endpoint.
        /// </summary>
        private Uri RequestUri => _resourceType switch
        {
            ResourceType.SharePoint => new Uri($"https://accounts.accesscontrol.windows.net/{config.TenantId}/tokens/OAuth/2"),
            _ => new Uri($"https://login.microsoftonline.com/{config.TenantId}/oauth2/token")
        };

        private AuthToken GetAuthToken()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Clear();

            var request = new HttpRequestMessage(HttpMethod.Post,
                RequestUri);
            // Only the secret is URL-escaped, and a null secret is sent as an empty value.
            var body =
                $"grant_type=client_credentials&client_id={ClientId}&client_secret={Uri.EscapeDataString(config.ClientSecret ?? string.Empty)}&resource={Resource}";
            request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");

            // Blocks on the send and then on reading the body.
            var result = client.SendAsync(request);
            result.Wait();
            var jsonContext = result.Result.Content.ReadAsStringAsync();
            jsonContext.Wait();
            var jsonString = jsonContext.Result;

            // A body that deserializes to null is reported together with the raw response text.
            return JsonConvert.DeserializeObject<AuthToken>(jsonString) ??
                   throw new InvalidOperationException($"Can't deserialize value '{jsonString}' to AuthToken");
        }

        public void SetClientAuthentication(ClientContext clientContext)
        {
            RefreshToken();
            clientContext.ExecutingWebRequest += AuthenticationWebRequest;
        }

        private void RefreshToken()
        {
            // The lock makes concurrent callers perform only one fetch.
            lock (TokenLocker)
            {
                // Skips the fetch while the token is set and expires five or more minutes from
                // now.
                if (!string.IsNullOrEmpty(_token) &&
                    !(Expiration < DateTime.Now.AddMinutes(5))) return; // Refresh token if not set or expiring in 5
                // minutes

                var authToken = GetAuthToken();
                _token = authToken.Access_token;
                // The expiry comes from the response's expires_on through
                // AuthToken.ExpirationDate.
                Expiration = authToken.ExpirationDate;
            }
        }

        private void AuthenticationWebRequest(object? sender, WebRequestEventArgs args)
        {
            // Adds the token from the last refresh; this handler does not refresh it.
            args.WebRequestExecutor.RequestHeaders.Add("Authorization", "Bearer " + _token);
        }

        public enum ResourceType
        {
            Graph,
            SharePoint
        }
    }
}
