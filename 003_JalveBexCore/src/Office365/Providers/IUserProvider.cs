using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.DTO;
using Microsoft.Graph;
using UserPurpose = JalveBex.Core.Office365.DTO.Graph.UserPurpose;

namespace JalveBex.Core.Office365.Providers
{
    /// <summary>
    /// Provider for the users of the tenant.
    /// </summary>
    public interface IUserProvider : IDisposable
    {
        /// <summary>
        /// Holds the delta state after an enumeration, so the next call to GetUsersAsync can
        /// continue from it.
        /// </summary>
        public SynchronizationToken SynchronizationToken { get; }

        /// <summary>
        /// Gets the users, incrementally when a synchronization token is given.
        /// </summary>
        /// <param name="synchronizationToken">Sync token with the last sync token.</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>The users.</returns>
        IAsyncEnumerable<User> GetUsersAsync(SynchronizationToken synchronizationToken = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the purpose of a user.
        /// </summary>
        /// <param name="userId">Id of the user.</param>
        /// <param name="cancellationToken">Cancellation token that manages cancelling a task when it's running</param>
        /// <returns>The purpose of the user.</returns>
        Task<DTO.Graph.UserPurpose> GetUserPurposeAsync(string userId, CancellationToken cancellationToken);
    }
}
