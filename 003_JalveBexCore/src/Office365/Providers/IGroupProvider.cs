/*
 * Group access: streams groups with optional sync, streams group members, and reads a single
 * group.
 */
using JalveBex.Core.Office365.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

public interface IGroupProvider : IDisposable
{
    SynchronizationToken SynchronizationToken { get; }
    /// <summary>
    /// The synchronization token defaults to null, and a SynchronizationToken property sits beside
    /// this method.
    /// </summary>
    IAsyncEnumerable<Group> GetGroupsAsync(SynchronizationToken synchronizationToken = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Members come as DirectoryObject, so each may be any directory object kind.
    /// </summary>
    IAsyncEnumerable<DirectoryObject> GetGroupMembersAsync(string id, CancellationToken token = default);
    Task<Group> GetGroupAsync(string id, CancellationToken token = default);
}
