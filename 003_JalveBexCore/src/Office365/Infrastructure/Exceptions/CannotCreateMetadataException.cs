/*
 * Wraps an underlying exception under the fixed message "Can't create metadata" and keeps it as
 * the inner exception.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class CannotCreateMetadataException : Exception
{
    public CannotCreateMetadataException(Exception innerException)
        : base("Can't create metadata", innerException)
    {
    }
}
