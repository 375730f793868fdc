/*
 * Holds a delegate type that builds a Microsoft Graph IHttpProvider on top of a given HTTP message
 * handler.
 */
using Microsoft.Graph;
using System.Net.Http;

#nullable enable

namespace JalveBex.Core.Office365.Providers
{
    public static class HttpProvider
    {
        public delegate IHttpProvider Factory(HttpMessageHandler httpMessageHandler);
    }
}
