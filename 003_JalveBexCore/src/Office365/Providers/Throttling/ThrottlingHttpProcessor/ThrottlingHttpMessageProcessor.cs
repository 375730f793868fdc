/*
 * Queues outgoing HTTP requests behind throttling services and releases them as those services
 * allow. SendAsync tags a request with every service that accepts it, records its completion
 * source under the request id in _waiting and enqueues it, all under _lock. StartQueuedRequests
 * then drains each service of the requests it lets run and starts ProcessAsync for them.
 * ProcessAsync awaits the service, calls the send delegate, reports the outcome, completes the
 * caller's wait and calls StartQueuedRequests again, so each finished request can release the
 * next. OnThrottled passes a server's delay to the matching services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor.Services;
using Serilog;

namespace JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor
{
    /// <summary>
    /// Sends each request through the throttling services that handle it: the request waits in the
    /// queue of the first of them until that service lets it run, and then goes to the inner handler.
    /// </summary>
    public sealed class ThrottlingHttpMessageProcessor : IDisposable
    {
        private readonly Func<HttpRequestMessage, HttpCompletionOption, CancellationToken, Task<HttpResponseMessage>> _send;
        /// <summary>
        /// Built with a single DefaultService, so each lookup below runs over that one service.
        /// </summary>
        private readonly List<IThrottlingService> _services;
        /// <summary>
        /// Holds requests that are enqueued but not yet started, keyed by QueuedRequest.Id. An
        /// entry is added and enqueued under the same lock, so StartQueuedRequests always finds it.
        /// </summary>
        private readonly Dictionary<Guid, (TaskCompletionSource<QueuedResponse> Completion, CancellationToken Token)> _waiting = new();
        private readonly object _lock = new();

        public ThrottlingHttpMessageProcessor(ILogger logger,
            Func<HttpRequestMessage, HttpCompletionOption, CancellationToken, Task<HttpResponseMessage>> send,
            int? maxRunningRequests = null)
        {
            _send = send;
            // maxRunningRequests is passed on unchanged to the one default service.
            _services = new List<IThrottlingService> { new DefaultService(logger, maxRunningRequests) };
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption,
            CancellationToken cancellationToken)
        {
            var queuedRequest = new QueuedRequest(request, completionOption);
            foreach (var service in _services.Where(s => s.CanHandleRequest(request)))
            {
                queuedRequest.SetService(service);
            }

            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // inside ProcessAsync's finally block, where StartQueuedRequests still has to run.
            var completion = new TaskCompletionSource<QueuedResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                _waiting[queuedRequest.Id] = (completion, cancellationToken);
                ((ThrottlingServiceBase)queuedRequest.GetNextServiceOrDefault(null)!).Enqueue(queuedRequest);
            }

            StartQueuedRequests();

            // Cancelling the token ends only this wait. The request stays queued or running, and
            // the same token reaches the send delegate.
            var response = await completion.Task.WaitAsync(cancellationToken);
            return response.Exception is null ? response.Response! : throw response.Exception;
        }

        public void OnThrottled(HttpRequestMessage request, TimeSpan? delay)
        {
            foreach (var service in _services.Where(s => s.CanHandleRequest(request)))
            {
                service.OnThrottled(delay);
            }
        }

        public void Dispose()
        {
            foreach (var service in _services)
            {
                service.Dispose();
            }
        }

        private void StartQueuedRequests()
        {
            lock (_lock)
            {
                foreach (var service in _services)
                {
                    QueuedRequest? next;
                    while ((next = service.GetRequestToProcessOrDefault()) != null)
                    {
                        next.OnProcessStarting(next);
                        // The entry is removed as the request starts, so _waiting holds only
                        // requests that are still in a queue.
                        var waiting = _waiting[next.Id];
                        _waiting.Remove(next.Id);
                        // Not awaited: ProcessAsync catches exceptions from the service and the
                        // send into its result, and the loop goes on while holding the lock.
                        _ = ProcessAsync(service, next, waiting.Completion, waiting.Token);
                    }
                }
            }
        }

        private async Task ProcessAsync(IThrottlingService service, QueuedRequest queuedRequest,
            TaskCompletionSource<QueuedResponse> completion, CancellationToken cancellationToken)
        {
            var result = new QueuedResponse();
            try
            {
                await service.ProcessRequestAsync(queuedRequest);
                result.Response = await _send(queuedRequest.Request, queuedRequest.CompletionOption, cancellationToken);
            }
            catch (Exception e)
            {
                result.Exception = e;
            }
            finally
            {
                // Success is reported only for a response with a 2xx status. An exception or any
                // other status counts as a failure.
                queuedRequest.OnProcessFinish(result.Response?.IsSuccessStatusCode == true);
                queuedRequest.Dispose();
                completion.TrySetResult(result);
                // Scanning again after each finish means a waiting request does not depend on a
                // later SendAsync call to be started.
                StartQueuedRequests();
            }
        }
    }
}
