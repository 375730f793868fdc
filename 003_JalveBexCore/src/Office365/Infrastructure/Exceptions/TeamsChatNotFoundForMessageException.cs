/*
 * Requires both a message and the inner exception that explains why no chat was found.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class TeamsChatNotFoundForMessageException : Exception
{
    public TeamsChatNotFoundForMessageException(string message, Exception internalException)
        :base(message, internalException)
    {
    }
}
