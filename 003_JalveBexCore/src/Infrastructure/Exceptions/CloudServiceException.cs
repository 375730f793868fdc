/*
 * Exception with no message or data of its own; parameterless only.
 */
namespace JalveBex.Core.Infrastructure.Exceptions;

public class CloudServiceException : Exception
{
    public CloudServiceException()
    {
    }
}
