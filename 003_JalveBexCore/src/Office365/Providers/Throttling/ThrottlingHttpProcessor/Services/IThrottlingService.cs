/*
 * Contract for a throttling service that says which HTTP requests it handles, hands out queued
 * requests to process, and is told when processing starts, finishes or gets throttled.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor.Services
{
    public interface IThrottlingService : IDisposable
    {
        bool CanHandleRequest(HttpRequestMessage request);

        Task ProcessRequestAsync(QueuedRequest queuedRequest);

        QueuedRequest GetRequestToProcessOrDefault();

        bool ShouldProcessStart(QueuedRequest queuedRequest);
        void OnProcessStart(QueuedRequest queuedRequest);
        void OnProcessFinish(bool success);
        void OnThrottled(TimeSpan? delay);
    }
}
