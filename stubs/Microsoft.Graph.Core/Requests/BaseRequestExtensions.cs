// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>Per-request settings for the retry handler.</summary>
    public static class BaseRequestExtensions
    {
        /// <summary>Retries a throttled or unavailable (429/503/504) request up to <paramref name="maxRetry"/> times.</summary>
        public static T WithMaxRetry<T>(this T baseRequest, int maxRetry)
            where T : IBaseRequest
        {
            var option = GetRetryOption(baseRequest);
            if (option != null)
            {
                option.MaxRetry = Math.Clamp(maxRetry, 0, RetryHandlerOption.MaxMaxRetry);
            }

            return baseRequest;
        }

        /// <summary>
        /// Keeps retrying a throttled or unavailable (429/503/504) request while the retries fit in
        /// <paramref name="retriesTimeLimit"/>; the retry count is then only capped by the handler maximum.
        /// </summary>
        public static T WithMaxRetry<T>(this T baseRequest, TimeSpan retriesTimeLimit)
            where T : IBaseRequest
        {
            var option = GetRetryOption(baseRequest);
            if (option != null)
            {
                option.RetriesTimeLimit = retriesTimeLimit;
                option.MaxRetry = RetryHandlerOption.MaxMaxRetry;
            }

            return baseRequest;
        }

        private static RetryHandlerOption GetRetryOption(IBaseRequest baseRequest)
        {
            if (baseRequest is not BaseRequest request)
            {
                return null;
            }

            var key = nameof(RetryHandlerOption);
            if (!request.MiddlewareOptions.TryGetValue(key, out var existing) || existing is not RetryHandlerOption option)
            {
                option = new RetryHandlerOption();
                request.MiddlewareOptions[key] = option;
            }

            return option;
        }
    }
}
