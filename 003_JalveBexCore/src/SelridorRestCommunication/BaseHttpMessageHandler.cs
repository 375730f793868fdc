/*
 * Creates the HTTP message handler for REST calls to Selridor; it keeps cookies between requests
 * and can replace server certificate validation.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace JalveBex.Core.SelridorRestCommunication
{
    public static class BaseHttpMessageHandler
    {
        public static HttpMessageHandler Create(bool ignoreCertificate)
        {
            // Each call builds a new CookieContainer, so handlers created here do not share
            // cookies.
            var httpClientHandler = new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                UseCookies = true
            };

            if (ignoreCertificate)
            {
                httpClientHandler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => { return true; };
            }

            return httpClientHandler;
        }
    }
}
