using System;

namespace JalveBex.Core.SelridorRestComunication
{
    /// <summary>
    /// Class for collecting an authentication options.
    /// </summary>
    public sealed class AuthenticationOptions
    {
        /// <summary>
        /// All three values are required; null, empty or whitespace-only values throw
        /// ArgumentException naming the argument.
        /// </summary>
        public AuthenticationOptions(string guid,
            string password,
            string server)
        {
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(guid));

            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(password));

            if (string.IsNullOrWhiteSpace(server))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(server));

            Guid = guid;
            Password = password;
            Server = server;
        }

        /// <summary>
        /// Gets the guid.
        /// </summary>
        public string Guid { get; }

        /// <summary>
        /// Gets the server.
        /// </summary>
        public string Server { get; }

        /// <summary>
        /// Gets the password
        /// </summary>
        public string Password { get; }
    }
}
