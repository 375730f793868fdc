/*
 * Carries a fixed message saying that Graph API did not return all metadata items.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class IncorrectMetadataCountException : Exception
{
    public IncorrectMetadataCountException()
        : base("Graph API didn't return all of metadata items")
    {
    }
}
