/*
 * Quotes the message id in a message saying its Teams metadata was not found.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class TeamsMetadataNotFoundException : Exception
{
    public TeamsMetadataNotFoundException(string id)
        : base($"The teams metadata for message '{id}' not found.")
    {
    }
}
