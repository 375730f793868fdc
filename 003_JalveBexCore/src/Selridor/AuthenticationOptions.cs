/*
 * Immutable holder for a guid, password and server string. The constructor rejects null, empty or
 * whitespace-only values with an ArgumentException naming the parameter, checking guid, then
 * password, then server, so every instance it builds has all three non-blank.
 */
using System;

namespace JalveBex.Core.Selridor;

public sealed class AuthenticationOptions
{
    public AuthenticationOptions(string guid, string password, string server)
    {
        if (string.IsNullOrWhiteSpace(guid))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(guid));
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(password));
        }

        if (string.IsNullOrWhiteSpace(server))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(server));
        }

        Guid = guid;
        Password = password;
        Server = server;
    }

    public string Guid { get; }
    public string Server { get; }
    public string Password { get; }
}
