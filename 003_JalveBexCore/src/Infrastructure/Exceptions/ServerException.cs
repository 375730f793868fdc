/*
 * Holds the server's numeric code and the deserialized ErrorResponse next to the message; both
 * stay settable after construction. ServerExceptionsDelegatingHandler throws it for 400 responses
 * whose body parses.
 */
using JalveBex.Core.Selridor.DTO.Response;

namespace JalveBex.Core.Infrastructure.Exceptions;

public partial class ServerException : Exception
{
    public int Code { get; set; }

    public ErrorResponse ServerResponse { get; set; }

    public ServerException(string message, int code, ErrorResponse serverResponse) : base(message)
    {
        Code = code;
        ServerResponse = serverResponse;
    }

    public ServerException(string message, Exception innerException, int code, ErrorResponse serverResponse)
        : base(message, innerException)
    {
        this.Code = code;
        this.ServerResponse = serverResponse;
    }
}
