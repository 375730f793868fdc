/*
 * Runs a SharePoint client query in an outer retry loop that sorts failures by kind. Server errors
 * whose codes are in the listed set count as retryable, get a warning and wait retryDelay. Any
 * other server error is logged and rethrown. Messages containing the text "(404) Not Found" wait
 * twice as long. A 401 WebException ends the loop at once. Other failures are logged and retried
 * without waiting. When every attempt fails, the method returns without throwing.
 */
using Microsoft.SharePoint.Client;
using Serilog;
using System.Net;

namespace JalveBex.Core.Infrastructure.Extensions
{
    public static class ClientContextExtensions
    {
        private const int DefaultRetryDelay = 60000;
        private const int DefaultRetryNumber = 10;
        private const int InvalidObjectServerErrorCode = -2147024809;
        private const int DraftItemServerErrorCode = -2130242551;
        private const int NoSuchFileOrDirectory = -2130247147;
        private const int ItemNotFoundServerErrorCode = -1;
        private const int InvalidURL = -2130575155;
        private const int FileNotFound = -2147024891;
        private const int ListFileNotFound = -2147024894;

        /// <summary>
        /// Allows up to retryCount attempts. With the defaults, 10 attempts of the retryable server
        /// errors wait 60000 ms each, including after the last attempt. The same retryCount is also
        /// passed to the inner call.
        /// </summary>
        public static async Task ExecuteQueryRetryAsync(this ClientContext context, ILogger logger, int retryCount = DefaultRetryNumber, int retryDelay = DefaultRetryDelay)
        {
            var success = false;
            var count = 1;

            do
            {
                try
                {
                    await context.ExecuteQueryRetryAsync(retryCount);
                    success = true;
                }
                catch (ServerException ex)
                {
                        // The break in this switch leaves only the switch, so control falls
                        // through to the wait and the next attempt.
                        switch (ex.ServerErrorCode)
                        {
                            case InvalidURL:
                            case ItemNotFoundServerErrorCode:
                            case FileNotFound:
                            case InvalidObjectServerErrorCode:
                            case NoSuchFileOrDirectory:
                            case DraftItemServerErrorCode:
                            case ListFileNotFound:
                                logger.WarningWithSource($"The operation has failed with a server error: {ex.ServerErrorCode}", nameof(ClientContextExtensions), nameof(ExecuteQueryRetryAsync));
                                break;
                            default:
                                logger.ErrorWithSource(ex, $"Operation has failed with a server error: {ex.ServerErrorCode}", nameof(ClientContextExtensions), nameof(ExecuteQueryRetryAsync));
                                throw;
                        }
                    
                    logger.Information("Waiting for site item..., interval #{Current}/{RetryCount}[{Interval}s]", count, retryCount, TimeSpan.FromMilliseconds(retryDelay));
                    await Task.Delay(retryDelay);
                }
                catch (Exception ex) when (ex.Message.Contains("(404) Not Found"))
                {
                    await Task.Delay(retryDelay * 2);
                }
                catch (WebException webException)
                {
                    if (webException.IsHttpStatusCode(HttpStatusCode.Unauthorized))
                        break;

                    logger.ErrorWithSource(webException, "WebException", nameof(ClientContextExtensions), nameof(ExecuteQueryRetryAsync));
                }
                catch (Exception ex)
                {
                        logger.ErrorWithSource(ex, "The operation ended with an error", nameof(ClientContextExtensions), nameof(ExecuteQueryRetryAsync));
                }

                count++;
            } while (!success && count <= retryCount);
        }
    }
}
