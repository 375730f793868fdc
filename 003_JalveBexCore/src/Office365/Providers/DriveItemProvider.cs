using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Streams;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// Items of one drive through Microsoft Graph: a user's OneDrive (the owner id is the user's id) or
/// a site's default document library (the owner id is the site's id). The Graph provider is the
/// caller's and is not disposed here.
/// </summary>
public class DriveItemProvider : IDriveItemProvider
{
    public delegate IDriveItemProvider Factory(ILogger logger, IMSGraphProvider graphProvider, ErrorHandler errorHandler,
        MSGraphConfig graphConfiguration, string ownerId, WellKnownDriveName driveName);

    private const string DeltaLinkKey = "@odata.deltaLink";
    private const string DownloadUrlKey = "@microsoft.graph.downloadUrl";

    private readonly ILogger _logger;
    private readonly IMSGraphProvider _graphProvider;
    private readonly WellKnownDriveName _driveName;

    public DriveItemProvider(ILogger logger, IMSGraphProvider graphProvider, ErrorHandler errorHandler,
        MSGraphConfig graphConfiguration, string ownerId, WellKnownDriveName driveName)
    {
        _logger = logger;
        _graphProvider = graphProvider;
        _driveName = driveName;
        OwnerId = ownerId;
    }

    /// <summary>
    /// The user or site whose drive this provider was made for.
    /// </summary>
    public string OwnerId { get; }

    /// <summary>
    /// The delta token of the last complete change listing (<see cref="GetIncrementalChangesAsync"/>).
    /// </summary>
    public SynchronizationToken SynchronizationToken { get; private set; } = new();

    public void Dispose()
    {
    }

    private IDriveRequestBuilder Drive(string ownerId) => _driveName == WellKnownDriveName.SharePoint
        ? _graphProvider.GraphClient.Sites[ownerId].Drive
        : _graphProvider.GraphClient.Users[ownerId].Drive;

    private IDriveItemRequestBuilder Item(string ownerId, string itemId) => string.IsNullOrEmpty(itemId)
        ? Drive(ownerId).Root
        : Drive(ownerId).Items[itemId];

    /// <summary>
    /// Creates a folder named displayName under the parent folder (the root when none is given).
    /// </summary>
    public Task<DriveItem> CreateAsync(string userId, string parentFolderId, string displayName,
        IDictionary<string, object> additionalData = null, CancellationToken token = default)
    {
        var folder = new DriveItem
        {
            Name = displayName,
            Folder = new Folder(),
            AdditionalData = additionalData ?? new Dictionary<string, object>()
        };

        return Item(userId, parentFolderId).Children.Request().AddAsync(folder, token);
    }

    public Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default)
    {
        return Drive(userId).Items[entityId].Request().DeleteAsync(token ?? CancellationToken.None);
    }

    public async IAsyncEnumerable<DriveItem> GetChildrenAsync(string userId, string parentFolderId,
        IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        var cancellationToken = token ?? CancellationToken.None;
        var page = await Item(userId, parentFolderId).Children.Request().GetAsync(cancellationToken);
        while (page != null)
        {
            foreach (var item in page)
            {
                yield return item;
            }

            page = page.NextPageRequest == null ? null : await page.NextPageRequest.GetAsync(cancellationToken);
        }
    }

    public async Task<List<DriveItem>> GetChildrenListAsync(string userId, string parentFolderId, CancellationToken? token = null)
    {
        var children = new List<DriveItem>();
        await foreach (var item in GetChildrenAsync(userId, parentFolderId, null, token))
        {
            children.Add(item);
        }

        return children;
    }

    public Task<DriveItem> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null,
        CancellationToken? token = default)
    {
        return Drive(userId).Items[entityId].Request().GetAsync(token ?? CancellationToken.None);
    }

    /// <summary>
    /// Each id with its item, or with null when the item could not be read (deleted, forbidden).
    /// </summary>
    public async Task<List<(string raw, DriveItem cloudEntity)>> GetEntitiesBatchAsync(string userId, List<string> ids)
    {
        var results = new List<(string raw, DriveItem cloudEntity)>();
        foreach (var id in ids)
        {
            try
            {
                results.Add((id, await GetEntityAsync(userId, id)));
            }
            catch (ServiceException exception)
            {
                _logger.Warning(exception, "Drive item {Id} could not be read", id);
                results.Add((id, null));
            }
        }

        return results;
    }

    /// <summary>
    /// The changes of the drive (or of the folder given) since the token, every page of them; with no
    /// token set, every item. The delta token of the last page becomes <see cref="SynchronizationToken"/>.
    /// A token the service no longer knows fails with "resyncRequired".
    /// </summary>
    public async IAsyncEnumerable<DriveItem> GetIncrementalChangesAsync(string userId, string parentFolderId,
        Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null,
        CancellationToken? token = default)
    {
        var cancellationToken = token ?? CancellationToken.None;
        var deltaToken = synchronizationToken is { IsSet: true }
            ? (string.IsNullOrWhiteSpace(synchronizationToken.DeltaToken) ? synchronizationToken.SkipToken : synchronizationToken.DeltaToken)
            : null;

        var request = deltaToken == null
            ? Item(userId, parentFolderId).Delta().Request()
            : Item(userId, parentFolderId).Delta(deltaToken).Request();

        var page = await request.GetAsync(cancellationToken);
        while (true)
        {
            foreach (var item in page)
            {
                yield return item;
            }

            if (page.NextPageRequest == null)
            {
                break;
            }

            page = await page.NextPageRequest.GetAsync(cancellationToken);
        }

        if (page.AdditionalData != null && page.AdditionalData.TryGetValue(DeltaLinkKey, out var deltaLink) && deltaLink != null)
        {
            SynchronizationToken = new SynchronizationToken { DeltaToken = SynchronizationTokenHelper.GetTokenOfLink(deltaLink.ToString()) };
        }
    }

    public async Task<List<DriveItem>> GetIncrementalChangesListAsync(string userId, string parentFolderId = null,
        SynchronizationToken synchronizationToken = null, CancellationToken? token = null)
    {
        var items = new List<DriveItem>();
        await foreach (var item in GetIncrementalChangesAsync(userId, parentFolderId, null, synchronizationToken, token))
        {
            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// True when the drive changed since the token (or when there is no token).
    /// </summary>
    public async Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null)
    {
        if (synchronizationToken is not { IsSet: true })
        {
            return true;
        }

        await foreach (var _ in GetIncrementalChangesAsync(userId, parentFolderId, null, synchronizationToken))
        {
            return true;
        }

        return false;
    }

    public async Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        var root = await Drive(userId).Root.Request().GetAsync(token ?? CancellationToken.None);
        return root.Id;
    }

    /// <summary>
    /// The item's content; the stream knows the item's size and type.
    /// </summary>
    public async Task<Stream> GetContentStreamAsync(string userId, DriveItem item, CancellationToken cancellationToken = default)
    {
        var content = await Drive(userId).Items[item.Id].Content.Request().GetAsync(cancellationToken);
        return new OneDriveReadOnlyAsyncStream(content, item.Size ?? 0, item.File?.MimeType);
    }

    /// <summary>
    /// The pre-authenticated download link the item carries, read again when the item has none.
    /// </summary>
    public async Task<string> GetDownloadUrlAsync(string userId, DriveItem item, CancellationToken cancellationToken = default)
    {
        if (item.AdditionalData != null && item.AdditionalData.TryGetValue(DownloadUrlKey, out var url) && url != null)
        {
            return url.ToString();
        }

        var current = await Drive(userId).Items[item.Id].Request().GetAsync(cancellationToken);
        return current.AdditionalData != null && current.AdditionalData.TryGetValue(DownloadUrlKey, out url) && url != null
            ? url.ToString()
            : throw new InvalidOperationException($"Drive item '{item.Id}' has no download url");
    }

}
