/*
 * Reports a failed chunk read of a file, quoting the file id and the HTTP status code.
 */
using System.Net;

namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class ReadChunkException : Exception
{
    public ReadChunkException(string id, HttpStatusCode statusCode) : base($"Can't read chunk of file '{id}'. StatusCode: {statusCode}")
    {
    }
}
