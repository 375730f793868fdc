/*
 * Wraps a ThrottlingHttpMessageProcessor as a pipeline handler. Each request goes to the
 * processor, which is given ProcessInnerHandler as its way to reach the rest of the pipeline.
 * Throttling notices arriving through OnThrottled are forwarded to that same processor. Disposal
 * disposes the processor before the handler itself.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor;
using Serilog;

namespace JalveBex.Core.Office365.Providers.Throttling
{
    public class ProcessorDelegatingHandler : DelegatingHandler
    {
        private readonly ThrottlingHttpMessageProcessor _httpProcessor;

        public ProcessorDelegatingHandler(
            ILogger logger,
            int? maxRunningRequests = null)
        {
            _httpProcessor = new ThrottlingHttpMessageProcessor(logger, ProcessInnerHandler, maxRunningRequests);
        }

        public void OnThrottled(HttpRequestMessage request, TimeSpan? delay)
        {
            _httpProcessor.OnThrottled(request, delay);
        }

        private Task<HttpResponseMessage> ProcessInnerHandler(HttpRequestMessage request,
            HttpCompletionOption completionoption, CancellationToken cancellationtoken)
        {
            // Calls the base handler directly, so the processor's call goes on to the inner
            // handler and does not loop back into this class's SendAsync.
            return base.SendAsync(request, cancellationtoken);
        }
        
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            return await _httpProcessor
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        protected override void Dispose(bool disposing)
        {
            _httpProcessor.Dispose();
            base.Dispose(disposing);
        }
    }
}
