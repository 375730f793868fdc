/*
 * Exception that records the user name and id of a user that was not found.
 */
using System;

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
