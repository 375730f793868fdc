/*
 * A delegating handler that writes each request and its response to the verbose log. Each message
 * is wrapped together with its body text and the wrapper is serialized with Json.NET. Bodies are
 * included only when the content's media type is application/json; for anything else Value is
 * null. ShouldUseLogger reports whether the configured log level is verbose, the level these
 * entries are written at.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.JsonConverters;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.SelridorRestCommunication
{
    public sealed class HttpMessageLoggingHandler : DelegatingHandler
    {
        public HttpMessageLoggingHandler(ILogger logger, HttpMessageHandler innerHandler) : base(innerHandler)
        {
            // ForContext tags each entry with this handler's type as its source context.
            Logger = logger.ForContext<HttpMessageLoggingHandler>();
        }

        private ILogger Logger { get; }

        public static bool ShouldUseLogger(Configuration config)
        {
            // Compared without regard to case, so "Verbose" and "VERBOSE" also return true; any
            // other level name returns false.
            return string.Equals(config.Logs.Level, "verbose", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// This is for internal usage only, to allow JSON.NET to avoid escaping the Value which was already serialized.
        /// </summary>
        private class HttpRequestMessageWithContent
        {
            /// <summary>
            /// Private so that instances come only from CreateAsync, which reads the body first.
            /// </summary>
            private HttpRequestMessageWithContent(HttpRequestMessage request, string value)
            {
                Request = request;
                Value = value;
            }

            public HttpRequestMessage Request { get; }

            [JsonConverter(typeof(RawJsonConverter))]
            public string Value { get; }

            public static async Task<HttpRequestMessageWithContent> CreateAsync(HttpRequestMessage request)
            {
                var value = await GetHttpContentWithValueAsync(request.Content);

                return new HttpRequestMessageWithContent(request, value);
            }
        }

        /// <summary>
        /// This is for internal usage only, to allow JSON.NET to avoid escaping the Value which was already serialized.
        /// </summary>
        private class HttpResponseMessageWithContent
        {
            private HttpResponseMessageWithContent(HttpResponseMessage response, string value)
            {
                Response = response;
                Value = value;
            }

            public HttpResponseMessage Response { get; }

            [JsonConverter(typeof(RawJsonConverter))]
            public string Value { get; }

            public static async Task<HttpResponseMessageWithContent> CreateAsync(HttpResponseMessage response)
            {
                var value = await GetHttpContentWithValueAsync(response.Content);

                return new HttpResponseMessageWithContent(response, value);
            }
        }


        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Logged before sending, so a request that fails in the inner handler still has its
            // REQUEST entry.
            var contentWrapper = await HttpRequestMessageWithContent.CreateAsync(request);
            var stringRequestMessage = JsonConvert.SerializeObject(contentWrapper);
            
            Logger.Verbose("REQUEST\t{method}\t{url}\t{requestSerialized}",
                request.Method.Method, request.RequestUri.AbsoluteUri, stringRequestMessage);

            // If this throws, no RESPONSE entry is written and the exception goes to the caller
            // unchanged.
            var response = await base.SendAsync(request, cancellationToken);

            // The response body is read here, before the caller gets the response back.
            var responseWrapper = await HttpResponseMessageWithContent.CreateAsync(response);
            var stringResponseMessage = JsonConvert.SerializeObject(responseWrapper);
            
            Logger.Verbose("RESPONSE\t{method}\t{url}\t{responseSerialized}",
                request.Method.Method, request.RequestUri.AbsoluteUri, stringResponseMessage);

            return response;
        }
        
        /// <summary>
        /// Returns null for a missing body and for any media type other than application/json, such
        /// as application/vnd.jalvebex.v1+json or application/octet-stream. Parameters are not part
        /// of MediaType, so a body typed application/json; charset=utf-8 still matches and is read.
        /// </summary>
        private static async Task<string?> GetHttpContentWithValueAsync(HttpContent? httpContent)
        {
            if (httpContent == null)
            {
                return null;
            }

            if (httpContent.Headers.ContentType?.MediaType != HttpContentType.CONTENT_TYPE_JSON)
            {
                return null;
            }

            return await httpContent.ReadAsStringAsync();
        }

        /// <summary>
        /// Factory signature taking a task id string and the inner handler; the constructor's
        /// ILogger is not part of it, so whatever builds the handler through this delegate supplies
        /// the logger.
        /// </summary>
        public delegate HttpMessageLoggingHandler Factory(string taskId, HttpMessageHandler handler);
    }
}
