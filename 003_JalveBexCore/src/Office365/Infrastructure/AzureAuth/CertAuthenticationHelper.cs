/*
 * Caches an access token for the Outlook resource, acquired with the tenant id, client id and
 * client secret from MSGraphConfig. GetAuthenticationToken returns the cached token until
 * IsTokenExpired reports it missing or near expiry, then blocks on a new acquisition and stores
 * both the token and its expiry.
 */
using JalveBex.Core.Office365.DTO;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.SharePoint.Client;
using System.Security.Cryptography.X509Certificates;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth;

public class CertAuthenticationHelper : ICertAuthenticationHelper
{
    private readonly MSGraphConfig _config;
    /// <summary>
    /// MinValue together with the empty token makes the first call acquire a token.
    /// </summary>
    private DateTimeOffset _expiration = DateTimeOffset.MinValue;
    private string _token = "";

    public CertAuthenticationHelper(MSGraphConfig config)
    {
        _config = config;
    }

    private static string OutlookUrl => "https://outlook.office365.com";

    public string GetAuthenticationToken()
    {
        if (IsTokenExpired())
        {
            var authContext = new AuthenticationContext("https://login.microsoftonline.com/" + _config.TenantId);
            var clientCredential = new ClientCredential(_config.ClientId, _config.ClientSecret);
            // Blocks the calling thread until the token arrives.
            var authResult = authContext.AcquireTokenAsync(OutlookUrl, clientCredential).Result;

            _expiration = authResult.ExpiresOn;
            _token = authResult.AccessToken;
            return _token;
        }

        return _token;
    }

    public bool IsTokenExpired()
    {
        // The margin is five minutes: with expiry at 10:03 and now at 10:00, 10:05 is later than
        // 10:03, so a new token is fetched.
        if (string.IsNullOrEmpty(_token) || _expiration < DateTimeOffset.Now.AddMinutes(5))
            return true;
        return false;
    }

}
