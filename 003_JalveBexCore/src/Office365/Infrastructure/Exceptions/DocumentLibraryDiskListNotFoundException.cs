/*
 * Plain exception whose only content is the message the thrower supplies.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class DocumentLibraryDiskListNotFoundException : Exception
{
    public DocumentLibraryDiskListNotFoundException(string message)
        : base(message)
    {
    }
}
