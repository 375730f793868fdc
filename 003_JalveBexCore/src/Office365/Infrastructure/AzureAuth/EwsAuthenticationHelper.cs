/*
 * Caches an app-only token for the Outlook resource, obtained with the client id and secret
 * through an authentication context for the tenant. A new token is fetched only when the cached
 * one is empty or within five minutes of expiry.
 */
using JalveBex.Core.Office365.DTO;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth;

public class EwsAuthenticationHelper
{
    private readonly MSGraphConfig _config;

    private DateTimeOffset _expiration = DateTimeOffset.MinValue;
    private string _token = "";

    public EwsAuthenticationHelper(MSGraphConfig config)
    {
        _config = config;
    }

    private static string OutlookUrl => "https://outlook.office365.com";

    public string GetAuthenticationToken()
    {
        if (IsTokenExpired())
        {
            var clientCreds = new ClientCredential(_config.ClientId, _config.ClientSecret);
            var authenticationContext = new AuthenticationContext("https://login.microsoftonline.com/" + _config.TenantId);
            // Blocks on the asynchronous acquisition via Result.
            var authenticationResult = authenticationContext.AcquireTokenAsync(OutlookUrl, clientCreds).Result;
            _expiration = authenticationResult.ExpiresOn;
            _token = authenticationResult.AccessToken;

            return _token;
        }

        return _token;
    }

    public bool IsTokenExpired()
    {
        // A token that expires in four minutes counts as expired.
        return string.IsNullOrEmpty(_token) || _expiration < DateTimeOffset.Now.AddMinutes(5) ? true : false;
    }
}
