/*
 * Drive item access for a user: streams item content or a download URL, lists children, reads
 * incremental changes and fetches items in batches.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

public interface IDriveItemProvider : IProviderBase<DriveItem>, IDisposable
{
    Task<Stream> GetContentStreamAsync(string userId, DriveItem item, CancellationToken cancellationToken = default);

    Task<string> GetDownloadUrlAsync(string userId, DriveItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// The token here is nullable; null means no cancellation.
    /// </summary>
    Task<List<DriveItem>> GetChildrenListAsync(string userId, string parentFolderId, CancellationToken? token = null);

    /// <summary>
    /// With no folder or synchronization token given, both optional arguments stay null.
    /// </summary>
    Task<List<DriveItem>> GetIncrementalChangesListAsync(string userId, string parentFolderId = null,
        DTO.SynchronizationToken? synchronizationToken = null, CancellationToken? token = null);
    
    /// <summary>
    /// Each result pairs the raw response text with the parsed DriveItem, so callers can keep the
    /// source alongside the entity.
    /// </summary>
    Task<List<(string raw, DriveItem cloudEntity)>> GetEntitiesBatchAsync(string userId, List<string> ids);
}
