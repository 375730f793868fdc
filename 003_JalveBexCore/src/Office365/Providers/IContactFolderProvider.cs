/*
 * Contact folder access: streams a user's existing folders and looks up a folder id.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

public interface IContactFolderProvider : IProviderBase<ContactFolder>, IDisposable
{
    /// <summary>
    /// Results come as an async stream, so folders can be processed as they arrive; the token
    /// defaults to none.
    /// </summary>
    IAsyncEnumerable<ContactFolder> GetExistingFoldersAsync(string userId, CancellationToken token = default);
    Task<string> GetContactFolderIdAsync(string userId);
}
