/*
 * Names the mailbox in a message saying its Teams folder was not found.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class TeamsFolderNotFoundException : Exception
{
    public TeamsFolderNotFoundException(string mailboxName)
        : base($"The teams folder for user {mailboxName} not found.")
    {
    }
}
