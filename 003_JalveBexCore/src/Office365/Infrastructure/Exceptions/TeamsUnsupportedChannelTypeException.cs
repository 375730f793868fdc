/*
 * Fixed-message exception raised when a channel type cannot be used to create a channel.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class TeamsUnsupportedChannelTypeException : Exception
{
    public TeamsUnsupportedChannelTypeException()
        : base("Can't create channel - Unsupported channel type")
    {
    }
}
