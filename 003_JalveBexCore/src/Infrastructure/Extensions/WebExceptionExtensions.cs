/*
 * Checks whether a WebException carries an HTTP response with the given status; a null exception
 * throws, and a missing or non-HTTP response gives false.
 */
using System.Net;

namespace JalveBex.Core.Infrastructure.Extensions;

public static class WebExceptionExtensions
{
    public static bool IsHttpStatusCode(this WebException webException, HttpStatusCode httpStatusCode)
    {
        if (webException is null)
        {
            throw new ArgumentNullException(nameof(webException));
        }

        var httpWebResponse = webException.Response as HttpWebResponse;

        return httpWebResponse is not null && httpWebResponse.StatusCode == httpStatusCode;
    }
}
