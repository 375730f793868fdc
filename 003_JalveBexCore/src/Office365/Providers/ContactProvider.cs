using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using Microsoft.Graph;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// Wraps the Graph contact endpoints of one user's mailbox: the contacts of a folder and their
/// changes, and the writes of a restore. The synchronization token of the last read of changes is
/// the only state it keeps between calls.
/// </summary>
public class ContactProvider(ILogger logger, TransferTimeHandler transferTimeHandler, Configuration configuration,
    IMSGraphProvider graphProvider) : ExchangeProvider<Contact>(logger), IContactProvider
{
    public delegate IContactProvider Factory(ILogger logger, TransferTimeHandler transferTimeHandler,
        Configuration configuration, IMSGraphProvider graphProvider);

    private readonly IMSGraphProvider _graphProvider = graphProvider;

    /// <summary>
    /// The delta state after the last <see cref="GetIncrementalChangesAsync"/>.
    /// </summary>
    public SynchronizationToken SynchronizationToken { get; private set; } = new();

    /// <summary>
    /// Creates a contact with only a display name in the folder.
    /// </summary>
    public async Task<Contact> CreateAsync(string userId, string parentFolderId, string displayName,
        IDictionary<string, object> additionalData = null, CancellationToken token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));

        return await _graphProvider.GraphClient.Users[userId].ContactFolders[parentFolderId].Contacts.Request()
            .AddAsync(new Contact { DisplayName = displayName }, token);
    }

    public async Task DeleteAsync(string userId, string parentFolderId, string entityId, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        entityId.ThrowIfNullOrWhiteSpace(nameof(entityId));

        await _graphProvider.GraphClient.Users[userId].Contacts[entityId].Request().DeleteAsync(token ?? CancellationToken.None);
    }

    public async IAsyncEnumerable<Contact> GetChildrenAsync(string userId, string parentFolderId,
        IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));

        var page = await _graphProvider.GraphClient.Users[userId].ContactFolders[parentFolderId].Contacts.Request()
            .GetAsync(token ?? CancellationToken.None);
        while (page != null)
        {
            foreach (var contact in page)
            {
                yield return contact;
            }

            page = page.NextPageRequest == null ? null : await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);
        }
    }

    public async Task<Contact> GetEntityAsync(string userId, string entityId, IDictionary<string, object> additionalData = null,
        CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        entityId.ThrowIfNullOrWhiteSpace(nameof(entityId));

        return await _graphProvider.GraphClient.Users[userId].Contacts[entityId].Request().GetAsync(token ?? CancellationToken.None);
    }

    /// <summary>
    /// The contacts of the folder that changed since the token (all of them without one); a removed
    /// contact comes with "@removed" in its additional data. The token of the last page is kept in
    /// <see cref="SynchronizationToken"/>.
    /// </summary>
    public async IAsyncEnumerable<Contact> GetIncrementalChangesAsync(string userId, string parentFolderId,
        Dictionary<string, object> additionalData = null, SynchronizationToken synchronizationToken = null,
        CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));
        parentFolderId.ThrowIfNullOrWhiteSpace(nameof(parentFolderId));

        Logger.Debug("Method: {@MethodName}, user {@UserId}, folder {@FolderId}", nameof(GetIncrementalChangesAsync), userId, parentFolderId);

        var options = new List<Option>();
        var tokenOption = GetQueryOption(synchronizationToken);
        if (tokenOption != null)
        {
            options.Add(tokenOption);
        }

        SynchronizationToken = synchronizationToken ?? new SynchronizationToken();
        var page = await _graphProvider.GraphClient.Users[userId].ContactFolders[parentFolderId].Contacts
            .Delta()
            .Request(options)
            .GetAsync(token ?? CancellationToken.None);
        while (page != null)
        {
            foreach (var contact in page)
            {
                yield return contact;
            }

            if (SynchronizationTokenHelper.TrySetToken(page, out var pageToken))
            {
                SynchronizationToken = pageToken;
            }

            page = page.NextPageRequest == null ? null : await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);
        }
    }

    /// <summary>
    /// The parent of the user's default contact folder.
    /// </summary>
    public async Task<string> GetRootIdAsync(string userId, IDictionary<string, object> additionalData = null, CancellationToken? token = default)
    {
        userId.ThrowIfNullOrWhiteSpace(nameof(userId));

        var folder = await _graphProvider.GraphClient.Users[userId].ContactFolders["contacts"].Request().GetAsync(token ?? CancellationToken.None);
        return folder.ParentFolderId;
    }

    public async Task<bool> HasChangesAsync(string userId, string parentFolderId, SynchronizationToken synchronizationToken = null)
    {
        var options = new List<Option>();
        var tokenOption = GetQueryOption(synchronizationToken);
        if (tokenOption != null)
        {
            options.Add(tokenOption);
        }

        var page = await _graphProvider.GraphClient.Users[userId].ContactFolders[parentFolderId].Contacts.Delta().Request(options).GetAsync();
        return page.Any();
    }

    /// <summary>
    /// Creates the contact in the folder its ParentFolderId names.
    /// </summary>
    public async Task<Contact> AddContactAsync(string msUserId, Contact contact)
    {
        msUserId.ThrowIfNullOrWhiteSpace(nameof(msUserId));
        contact.ParentFolderId.ThrowIfNullOrWhiteSpace(nameof(contact.ParentFolderId));

        var folderId = contact.ParentFolderId;
        return await WithoutIdsAsync(contact, body =>
            _graphProvider.GraphClient.Users[msUserId].ContactFolders[folderId].Contacts.Request().AddAsync(body));
    }

    public async Task<Contact> UpdateContactAsync(string msUserId, Contact contact, string contactId)
    {
        msUserId.ThrowIfNullOrWhiteSpace(nameof(msUserId));
        contactId.ThrowIfNullOrWhiteSpace(nameof(contactId));

        return await WithoutIdsAsync(contact, body => _graphProvider.GraphClient.Users[msUserId].Contacts[contactId].Request().UpdateAsync(body));
    }

    /// <summary>
    /// The ids the source gave the contact are not sent; the caller's contact keeps them.
    /// </summary>
    private static async Task<Contact> WithoutIdsAsync(Contact contact, Func<Contact, Task<Contact>> send)
    {
        var (id, folderId) = (contact.Id, contact.ParentFolderId);
        contact.Id = null;
        contact.ParentFolderId = null;
        try
        {
            return await send(contact);
        }
        finally
        {
            (contact.Id, contact.ParentFolderId) = (id, folderId);
        }
    }

    /// <summary>
    /// Tags the contact with the id of the contact it was restored from, in the open extension
    /// made by <see cref="ExchangeProvider{TType}.CreateAdditionalExtension"/>.
    /// </summary>
    public async Task SetAdditionalDataAsync(string msUserId, string objectId, string orginalObjectId)
    {
        await _graphProvider.GraphClient.Users[msUserId].Contacts[objectId].Extensions.Request()
            .AddAsync(CreateAdditionalExtension(orginalObjectId));
    }

    public async Task<ProfilePhoto> GetUserContactPhotoAsync(string userId, string contactId)
    {
        return await _graphProvider.GraphClient.Users[userId].Contacts[contactId].Photo.Request().GetAsync();
    }

    public async Task<Stream> GetUserContactPhotoContentStreamAsync(string userId, string contactId)
    {
        return await _graphProvider.GraphClient.Users[userId].Contacts[contactId].Photo.Content.Request().GetAsync();
    }

    public async Task UpdateUserContactPhotoAsync(string userId, string contactId, Stream content)
    {
        await _graphProvider.GraphClient.Users[userId].Contacts[contactId].Photo.Content.Request().PutAsync(content);
    }

    public void Dispose()
    {
    }
}
