/*
 * Holds the guid, password and server used to authenticate, checked once in the constructor so
 * that every instance has all three non-blank. Null, empty or whitespace-only input throws
 * ArgumentException naming the first bad parameter, in the order guid, password, server.
 */
using System;

namespace JalveBex.Core.SelridorRestCommunication
{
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
}
