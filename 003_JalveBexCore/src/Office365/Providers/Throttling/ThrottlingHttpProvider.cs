/*
 * Builds the Graph HTTP pipeline and exposes it as an IHttpProvider whose SendAsync calls pass
 * through a SimpleHttpProvider over that pipeline. The constructor creates the throttling,
 * processor and two timeout handlers and arranges them around Graph's default handlers. It also
 * wires the catch handler's OnThrottled event to the processor handler, so throttling seen next to
 * the wire reaches the request processor at the front. Dispose undoes that wiring and disposes the
 * handlers and the inner provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using Microsoft.Graph;
using Serilog;
using ILogger = Serilog.ILogger;

namespace JalveBex.Core.Office365.Providers.Throttling
{
    public class ThrottlingHttpProvider : IHttpProvider
    {
        /// <summary>
        /// Takes the constructor's parameter list, so callers can create providers from these four
        /// arguments.
        /// </summary>
        public delegate ThrottlingHttpProvider Factory(
            ILogger logger,
            IAuthenticationProvider authenticationProvider,
            Configuration configuration,
            int? maxRunningRequests = null);

        private readonly ILogger _logger;

        private readonly IHttpProvider _httpProvider;
        private readonly ProcessorDelegatingHandler _processorHandler;
        private readonly TimeoutDelegatingHandler _overallTimeoutHandler;
        private readonly TimeoutDelegatingHandler _requestTimeoutHandler;
        private readonly ThrottlingCatchHandler _throttlingCatchHandler;

        public HttpMessageHandler MessageHandler { get; }
        public HttpClient HttpClient { get; }

        public ThrottlingHttpProvider(
            ILogger logger,
            IAuthenticationProvider authenticationProvider,
            Configuration configuration,
            int? maxRunningRequests = null)
        {
            _logger = logger;
            _throttlingCatchHandler = new ThrottlingCatchHandler(_logger);
            _throttlingCatchHandler.OnThrottled += OnThrottled;

            _processorHandler = new ProcessorDelegatingHandler(_logger, maxRunningRequests);

            _overallTimeoutHandler = new OverallTimeoutDelegatingHandler(configuration.TimeoutOverall);
            _requestTimeoutHandler = new RequestTimeoutDelegatingHandler(configuration.TimeoutRequest);

            var handlers = SetupHandlers(authenticationProvider);

            // The exposed MessageHandler and the HttpClient are both built from the same handler
            // instances.
            MessageHandler = GraphClientFactory.CreatePipeline(handlers, null);
            HttpClient = GraphClientFactory.Create(handlers);
            HttpClient.DefaultRequestHeaders.Add("User-Agent", configuration.UserAgent);

            // An infinite timeout on the inner provider leaves request timing to the two timeout
            // handlers.
            _httpProvider = new SimpleHttpProvider(HttpClient) { OverallTimeout = Timeout.InfiniteTimeSpan };
        }

        public void Dispose()
        {
            _throttlingCatchHandler.OnThrottled -= OnThrottled;
            _throttlingCatchHandler.Dispose();

            _requestTimeoutHandler.Dispose();
            _overallTimeoutHandler.Dispose();

            _processorHandler.Dispose();

            _httpProvider.Dispose();
        }

        public ISerializer Serializer => _httpProvider.Serializer;

        /// <summary>
        /// Reads and writes the overall timeout handler's value, which that handler reads on each
        /// send, so a change applies to requests sent afterwards.
        /// </summary>
        public TimeSpan OverallTimeout
        {
            get => _overallTimeoutHandler.Timeout;
            set => _overallTimeoutHandler.Timeout = value;
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption,
            CancellationToken cancellationToken)
        {
            return _httpProvider.SendAsync(request, completionOption, cancellationToken);
        }

        /// <summary>
        /// Graph's pipeline treats the first handler in the list as outermost. The resulting order
        /// from the outside in is: redirect, processor, overall timeout, the remaining default
        /// handlers, request timeout, throttling catch, then message logging next to the transport.
        /// </summary>
        private IList<DelegatingHandler> SetupHandlers(IAuthenticationProvider authenticationProvider)
        {
            var handlers = GraphClientFactory.CreateDefaultHandlers(authenticationProvider);

            handlers.Insert(0, _processorHandler);
            handlers.Insert(1, _overallTimeoutHandler);

            handlers.Add(_requestTimeoutHandler);
            handlers.Add(_throttlingCatchHandler);

            handlers.Add(new MessagesLoggingHandler(_logger));

            // Moves the default redirect handler to the front, so redirect handling wraps every
            // other handler, including the processor.
            var redirectHandler = handlers.SingleOrDefault(w => w is RedirectHandler);
            handlers.Remove(redirectHandler);
            handlers.Insert(0, redirectHandler);

            return handlers;
        }

        private void OnThrottled(object sender, (HttpRequestMessage request, TimeSpan? delay) throtllingArgs)
        {
            _processorHandler.OnThrottled(throtllingArgs.request, throtllingArgs.delay);
        }
    }
}
