using JalveBex.Core.Selridor.DTO.Response;

namespace JalveBex.Core.Infrastructure.Exceptions;

public partial class ServerException
{
    /// <summary>
    /// The message is the server's own description of the error, else its details.
    /// </summary>
    public ServerException(int code, ErrorResponse serverResponse)
        : this(serverResponse?.Content?.Description ?? serverResponse?.Content?.Details ?? $"Server error {code}", code, serverResponse)
    {
    }
}
