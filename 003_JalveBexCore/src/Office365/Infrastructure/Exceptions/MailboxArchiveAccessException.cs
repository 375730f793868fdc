/*
 * Builds its message from the user name, saying the archive mailbox is disabled and that the
 * tenant administrator should be contacted.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class MailboxArchiveAccessException : Exception
{
    public MailboxArchiveAccessException(string userName)
        : base($"The archive mailbox for user {userName} is disabled, please contact Microsoft365 tenant administrator")
    {
    }
}
