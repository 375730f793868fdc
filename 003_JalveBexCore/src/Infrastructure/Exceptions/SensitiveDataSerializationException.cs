/*
 * Serialization error that keeps the related data string in a public readonly field beside the
 * message and cause.
 */
namespace JalveBex.Core.Infrastructure.Exceptions;

public class SensitiveDataSerializationException : Exception
{
    public readonly string SecuredData;

    public SensitiveDataSerializationException(string message, string securedData, Exception innerException)
        : base(message, innerException)
    {
        this.SecuredData = securedData;
    }
}
