/*
 * Wraps an outgoing HTTP request with a fresh Guid, its completion option and an ordered list of
 * throttling services attached through SetService. Callers step through that list with
 * GetNextServiceOrDefault. OnProcessStarting and OnProcessFinish notify every attached service in
 * the order the services were added.
 */
using JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor
{
    public sealed class QueuedRequest : IDisposable
    {
        public Guid Id { get; }
        public HttpRequestMessage Request { get; }
        public HttpCompletionOption CompletionOption { get; }

        private List<Services.IThrottlingService> _servicesQueue = new List<Services.IThrottlingService>();
        public QueuedRequest(HttpRequestMessage request, HttpCompletionOption completionOption)
        {
            Id = Guid.NewGuid();
            Request = request;
            CompletionOption = completionOption;
        }

        /// <summary>
        /// Appends without checking for duplicates, and the order of adding sets the order of the
        /// walk.
        /// </summary>
        public void SetService(Services.IThrottlingService service) => _servicesQueue.Add(service);

        /// <summary>
        /// A null current service returns the first entry, and First throws if the list is empty.
        /// Otherwise it returns the entry after the current one, or null past the end. With [A, B]:
        /// null gives A, A gives B, and B gives null.
        /// </summary>
        public Services.IThrottlingService? GetNextServiceOrDefault(Services.IThrottlingService? currentService)
        {
            if (currentService is null)
                return _servicesQueue.First();

            // IndexOf finds the first equal entry, so a service added twice is stepped from its
            // first position. A service that is not in the list throws.
            var currentServiceIndex = _servicesQueue.IndexOf(currentService);

            if(currentServiceIndex == -1)
                throw new InvalidOperationException("Can't find next service");

            var nextServiceIndex = ++currentServiceIndex;
            if(_servicesQueue.Count <= nextServiceIndex)
                return null;
            else 
                return _servicesQueue[nextServiceIndex];
        }

        public void OnProcessStarting(QueuedRequest queuedRequest)
        {
            foreach(var service in _servicesQueue)
            {
                service.OnProcessStart(queuedRequest);
            }
        }

        public void OnProcessFinish(bool success)
        {
            foreach (var service in _servicesQueue)
            {
                service.OnProcessFinish(success);
            }
        }

        /// <summary>
        /// Only the service list is cleared, and the wrapped HttpRequestMessage is not disposed
        /// here.
        /// </summary>
        public void Dispose()
        {
            _servicesQueue.Clear();
        }
    }
}
