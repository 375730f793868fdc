/*
 * Throttling service that accepts every request. Its running-request limit keeps the base class
 * value unless the constructor is given a non-null maxRunningRequests.
 */
using Serilog;
using System.Net.Http;

namespace JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor.Services
{
    public class DefaultService : ThrottlingServiceBase
    {
        public DefaultService(ILogger logger, int? maxRunningRequests = null) : base(logger)
        {
            if (maxRunningRequests is not null)
            {
                MaxRunningRequests = maxRunningRequests.Value;
            }
        }

        public override bool CanHandleRequest(HttpRequestMessage request) => true;
    }
}
