/*
 * Exception with no message or data, signalling only by its type.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class IncorrectCredentialsException : Exception
{
    public IncorrectCredentialsException()
    {
    }
}
