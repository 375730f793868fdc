/*
 * Keeps the user name and id as settable properties; the base exception message stays at its
 * default.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class UserNotFoundException : Exception
{
    public UserNotFoundException(string userName, string id)
    {
        UserName = userName;
        Id = id;
    }

    public string UserName { get; set; }

    public string Id { get; set; }
}
