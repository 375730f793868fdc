/*
 * Message-only construction is open only to subclasses; other code must pass an inner exception
 * too.
 */
namespace JalveBex.Core.Infrastructure.Exceptions;

internal class ConfigurationResolutionException : Exception
{
    protected ConfigurationResolutionException(string message) : base(message)
    {
    }

    public ConfigurationResolutionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
