/*
 * Puts the id of the item that has no owner into its message.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class OwnerNotExistException : Exception
{
    public OwnerNotExistException(string id)
        : base($"The item: '{id}' has no owner.")
    {
    }
}
