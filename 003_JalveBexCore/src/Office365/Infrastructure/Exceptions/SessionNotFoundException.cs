/*
 * Exception with a fixed message saying that a session cannot be found.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class SessionNotFoundException : Exception
{
    public SessionNotFoundException()
        : base("Session cannot be found.")
    {
    }
}
