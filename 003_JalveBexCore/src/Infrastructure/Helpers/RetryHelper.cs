/*
 * Retries an async call whose failures are expected to pass, with a fixed wait between attempts.
 * WaitForObjectAsync returns the first result that completes without throwing, or null when every
 * attempt fails or the token is found canceled. Exceptions flagged by ShouldInterruptTask are
 * rethrown at once. RetryIfFailAsync runs a void call through the same loop, so a failure on the
 * last attempt is swallowed.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Serilog;

namespace JalveBex.Core.Infrastructure.Helpers;

/// <summary>
/// Provides some helper methods to retry requests to Graph API.
/// </summary>
public class RetryHelper
{
    private readonly ILogger _logger;
    private readonly Configuration _configuration;

    /// <summary>
    /// RetryHelper constructor.
    /// </summary>
    /// <param name="logger">Injected logger.</param>
    public RetryHelper(ILogger logger, Configuration configuration)
    {
        _logger = logger;
        _configuration = configuration;
    }
    
    public async Task<T?> WaitForObjectAsync<T>(string objectName, Func<Task<T>> func, CancellationToken cancellationToken, TimeSpan? delay = default) where T : class
    {
        var retries = 0;
        T? result = null;
        var interval = delay ?? _configuration.RestoreItemInterval;

        do
        {
            if (retries > 0)
            {
                _logger.Warning(
                    "Waiting for {ObjectName}..., interval #{Retries}/{ConfigurationRetries}[{ConfigurationRestoreItemInterval}s]",
                    objectName, retries, _configuration.Retries, interval);

                // A cancellation during this wait throws OperationCanceledException out of the
                // method instead of returning null.
                await Task.Delay(interval, cancellationToken);
            }

            // With Retries = 3 there are up to four attempts. After the fourth attempt retries is
            // 4, and the condition 3 >= 4 ends the loop.
            retries++;
            try
            {
                result = await func();
            }
            catch (Exception ex)
            {
                if (ex.ShouldInterruptTask()) throw;
                    
                _logger.DebugWithSource(ex, "throws exception", 
                    nameof(RetryHelper), nameof(WaitForObjectAsync));
                    
                continue;
            }

            break;
        } while (_configuration.Retries >= retries && !cancellationToken.IsCancellationRequested);

        return result;
    }

    public async Task RetryIfFailAsync(string objectName, Func<Task> func, CancellationToken cancellationToken)
    {
        await WaitForObjectAsync<object>(objectName, async () =>
        {
            await func();
            
            return new object();
        }, cancellationToken);
    }
}
