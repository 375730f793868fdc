/*
 * Authenticates SharePoint client context requests app-only, using an MSAL confidential client and
 * a certificate loaded from PEM files. SetClientAuthentication fetches a token first, then hooks
 * ExecutingWebRequest so that every outgoing request refreshes the token if needed and adds a
 * Bearer header. The token and its expiry are cached in fields shared by all hooked contexts, and
 * refreshes are serialized by a one-slot semaphore.
 */
using JalveBex.Core.Office365.DTO;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth
{
    /// <summary>
    /// Certificate (App-Only) authentication using MSAL.NET
    /// </summary>
    public class CertTokenAuthentication : IClientAuthentication
    {
        private readonly MSGraphConfig _config;
        private readonly Uri _siteUrl;
        private readonly string _certFilename;
        private readonly string _certKeyFilename;
        /// <summary>
        /// One permit, so concurrent requests wait instead of fetching tokens in parallel.
        /// </summary>
        private readonly SemaphoreSlim _tokenSemaphore = new SemaphoreSlim(1);
        private string? _token;
        private DateTimeOffset? _tokenExpires;

        /// <summary>
        /// The file names are resolved against the current directory at construction time.
        /// </summary>
        public CertTokenAuthentication(Uri siteUrl, MSGraphConfig config)
            : this(
                siteUrl,
                config,
                Path.GetFullPath(AzureAuthentication.CertificateFilename),
                Path.GetFullPath(AzureAuthentication.CertificateKeyFilename))
        {
        }

        internal CertTokenAuthentication(
            Uri siteUrl,
            MSGraphConfig config,
            string certificatePath,
            string certificateKeyPath)
        {
            _siteUrl = siteUrl;
            _config = config;
            _certFilename = certificatePath;
            _certKeyFilename = certificateKeyPath;
        }

        public void SetClientAuthentication(ClientContext clientContext)
        {
            // Blocks synchronously, because the client context API used here is synchronous.
            RefreshTokenAsync().GetAwaiter().GetResult();
            clientContext.ExecutingWebRequest += AuthenticationWebRequest;
        }

        private async Task RefreshTokenAsync()
        {
            try
            {
                await _tokenSemaphore.WaitAsync();

                // Refresh token if not set or expiring in 5 minutes
                if (!string.IsNullOrEmpty(_token) && _tokenExpires.HasValue &&
                    !(_tokenExpires < DateTime.Now.AddMinutes(5)))
                {
                    return;
                }

                await GetAuthTokenAsync(_siteUrl, _certFilename, _certKeyFilename);
            }
            finally
            {
                // Released in finally, so a failed fetch does not block later refreshes.
                _tokenSemaphore.Release();
            }
        }

        private void AuthenticationWebRequest(object? sender, WebRequestEventArgs args)
        {
            RefreshTokenAsync().GetAwaiter().GetResult(); // Refresh token if necessary
            // Throws if no token could be set, rather than sending an empty Bearer header.
            ArgumentNullException.ThrowIfNull(_token, nameof(_token)); // Check that the token is set
            args.WebRequestExecutor.RequestHeaders.Add("Authorization", "Bearer " + _token);
        }

        private async Task GetAuthTokenAsync(Uri siteUrl, string certificateFilename, string certificateKeyFilename)
        {
            // Create certificate for .NET
            using var cert = AzureAuthentication.LoadCertificate(certificateFilename, certificateKeyFilename);

            // Keeps only the scheme and host (plus any non-default port), so a site path is
            // dropped and the scope reads "<scheme>://<host>/.default".
            string scope = siteUrl.Scheme + "://" + siteUrl.Authority;
            string[] scopes = [scope + "/.default"];
            string authorityUri = "https://login.microsoftonline.com/" + _config.TenantId + "/";

            // A new client application is built on every fetch.
            var app = ConfidentialClientApplicationBuilder.Create(_config.ClientId)
                .WithAuthority(authorityUri, true)
                .WithCertificate(cert)
                .Build();

            var result = await app.AcquireTokenForClient(scopes).ExecuteAsync()
                         ?? throw new InvalidOperationException("Can't get auth token");

            _token = result.AccessToken;
            _tokenExpires = result.ExpiresOn;
        }
    }
}
