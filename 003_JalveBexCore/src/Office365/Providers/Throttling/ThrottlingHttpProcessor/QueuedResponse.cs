/*
 * Holds the outcome of a queued request as either a response or an exception, both nullable.
 */
using System;
using System.Net.Http;

namespace JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor
{
    internal sealed class QueuedResponse
    {
        public HttpResponseMessage? Response { get; set; }
        public Exception? Exception { get; set; }
    }
}
