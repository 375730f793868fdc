/*
 * Exception type, derived from NotSupportedException, that carries no message or extra data.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class AttachmentNotSupportedException : NotSupportedException
{
    public AttachmentNotSupportedException()
    {
    }
}
