/*
 * Declares the disposable provider contract: async streams of folder hierarchy changes, folder
 * item changes and contact groups, a lookup of candidate mailbox root folders, a request counter
 * and a throttling-aware call wrapper.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Models;
using Microsoft.Exchange.WebServices.Data;
using MimeKit;

namespace JalveBex.Core.Office365.Providers
{
    public interface IEWSProvider : IDisposable
    {
        int TotalRequestsCount { get; }

        IAsyncEnumerable<FolderChange> SyncFolderHierarchyChanges(SynchronizationToken syncToken);

        IAsyncEnumerable<FolderChange> SyncFolderItemsChanges(WellKnownFolderName folderName, SynchronizationToken syncToken);

        IAsyncEnumerable<ContactGroup> GetContactGroups();

        Task<WellKnownFolderName[]> GetPossibleMailboxRootFolders();

        /// <summary>
        /// With no arguments beyond the method, there is no throttling callback and the token can
        /// never be cancelled.
        /// </summary>
        Task<T> CatchEwsThrottlingAsync<T>(Func<Task<T>> method,
            Action onThrottlingCallback = null,
            CancellationToken cancellationToken = new CancellationToken());
    }
}
