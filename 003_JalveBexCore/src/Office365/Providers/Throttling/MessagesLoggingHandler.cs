/*
 * Logs, at debug level, the absolute URL of each request before passing it to the inner handler,
 * and logs it again once a response comes back; the response itself is passed back unchanged.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace JalveBex.Core.Office365.Providers.Throttling
{
    public class MessagesLoggingHandler : DelegatingHandler
    {
        private readonly ILogger _logger;

        public MessagesLoggingHandler(ILogger logger)
        {
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            _logger.Debug("Sending request to URL {Url}", request.RequestUri?.AbsoluteUri);
            // An exception from the inner handler propagates and skips the second log entry.
            var result = await base.SendAsync(request, cancellationToken);
            _logger.Debug("Get response from URL {Url}",
                request.RequestUri?.AbsoluteUri);
            return result;
        }
    }
}
