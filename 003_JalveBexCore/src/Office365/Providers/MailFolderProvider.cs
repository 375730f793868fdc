/*
 * Reads and writes the folders of a user's mailbox through the given provider's Graph client,
 * which is not disposed here. Create and list use the well-known name of the top folder when no
 * parent id is given. The changes listing pages through the mailbox's folder delta. It replaces
 * the kept token only after its last page has been read, so a caller that stops early keeps the
 * previous token. HasChangesAsync drives that listing, so it can move the token.
 */
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// The mail folders of a user's mailbox over Graph: create, delete, list, get (by id or well-known
/// name), the changes since a delta token. The token of the last full read of the changes is kept.
/// Without a parent folder the top of the mailbox is meant.
/// </summary>
internal sealed class MailFolderProvider : ExchangeProvider<MailFolder>, IMailFolderProvider
{
    /// <summary>
    /// Graph's well-known name for the top folder of a mailbox. Graph accepts it wherever a folder
    /// id is expected, so a null parent maps to it.
    /// </summary>
    private const string RootFolder = "msgfolderroot";

    private readonly IMSGraphProvider _graphProvider;

    public MailFolderProvider(ILogger logger, IMSGraphProvider graphProvider) : base(logger)
    {
        _graphProvider = graphProvider;
    }

    public SynchronizationToken SynchronizationToken { get; private set; } = new();

    /// <summary>
    /// The same token as SynchronizationToken, under a second name.
    /// </summary>
    public SynchronizationToken Token => SynchronizationToken;

    public async Task<MailFolder> CreateAsync(string userId, string parentFolderId, string displayName,
        IDictionary<string, object> additionalData = null, CancellationToken token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        displayName.ThrowIfNullOrWhiteSpace(nameof(displayName));

        // With a null parent, the new folder is created directly under the top of the mailbox.
        return await _graphProvider.GraphClient.Users[userId].MailFolders[parentFolderId ?? RootFolder].ChildFolders.Request()
            .AddAsync(new MailFolder { DisplayName = displayName }, token);
    }

    public async Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default)
    {
        await _graphProvider.GraphClient.Users[userId].MailFolders[entityId].Request().DeleteAsync(token ?? CancellationToken.None);
    }

    public async IAsyncEnumerable<MailFolder> GetChildrenAsync(string userId, string parentFolderId,
        IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        var page = await _graphProvider.GraphClient.Users[userId].MailFolders[parentFolderId ?? RootFolder].ChildFolders.Request()
            .GetAsync(token ?? CancellationToken.None);
        // Each page is yielded in full before the next request is sent, so pages are fetched only
        // as the caller consumes them. The loop ends on a page with no next-page request.
        while (true)
        {
            foreach (var folder in page.CurrentPage)
            {
                yield return folder;
            }

            if (page.NextPageRequest == null)
            {
                break;
            }

            page = await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);
        }
    }

    public async Task<MailFolder> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null,
        CancellationToken? token = default)
    {
        return await _graphProvider.GraphClient.Users[userId].MailFolders[entityId].Request().GetAsync(token ?? CancellationToken.None);
    }

    /// <summary>
    /// The folders changed since the token (all of them without one); a deleted folder carries
    /// "@removed" in its additional data. The token for the next read is kept once the last page is
    /// read.
    /// </summary>
    public async IAsyncEnumerable<MailFolder> GetIncrementalChangesAsync(string userId, string parentFolderId,
        Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null,
        CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        var cancellationToken = token ?? CancellationToken.None;

        var options = new List<Option>();
        // When there is no usable token, no option is added and the delta starts from scratch,
        // listing every folder.
        var tokenOption = GetQueryOption(synchronizationToken);
        if (tokenOption != null)
        {
            options.Add(tokenOption);
        }

        var page = await _graphProvider.GraphClient.Users[userId].MailFolders.Delta().Request(options).GetAsync(cancellationToken);
        while (true)
        {
            foreach (var folder in page.CurrentPage)
            {
                yield return folder;
            }

            if (page.NextPageRequest == null)
            {
                break;
            }

            page = await page.NextPageRequest.GetAsync(cancellationToken);
        }

        // Only after the last page can a new token be taken. If none is found, the token from an
        // earlier read stays.
        if (page.TrySetToken(out var nextToken))
        {
            SynchronizationToken = nextToken;
        }
    }

    public async Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        // The top folder is read by its well-known name, and its real id is returned.
        return (await GetEntityAsync(userId, RootFolder, additionalData, token)).Id;
    }

    public async Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null)
    {
        // AnyAsync stops at the first folder. When there are changes, the listing therefore ends
        // before its last page and the kept token is left as it was. When there are none, the
        // whole listing is read and the token is renewed. Without a token, any folder in the
        // mailbox counts as a change.
        return await GetIncrementalChangesAsync(userId, parentFolderId, synchronizationToken: synchronizationToken).AnyAsync();
    }

    public void Dispose()
    {
    }
}
