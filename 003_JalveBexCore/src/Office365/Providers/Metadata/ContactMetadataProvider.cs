/*
 * Adapts MetadataProvider to Graph contacts: it supplies the contact-folder listing, the item
 * count of a folder and a request URI for each contact, which is used for batching.
 */
namespace JalveBex.Core.Office365.Providers.Metadata;

using Microsoft.Graph;
using JalveBex.Core.DTO;
using Serilog;
using System.Text.Json;

/// <summary>
/// Supplies the contact queries that MetadataProvider runs; each item carries only its id,
/// last-modified time and the JalveBex open extension.
/// </summary>
public class ContactMetadataProvider : MetadataProvider<Contact>
{
    public ContactMetadataProvider(ILogger logger, Configuration configuration, IMSGraphProvider graphProvider) : base(
        logger, configuration, graphProvider)
    {
    }

    protected override async Task<ICollectionPage<Contact>> GetMetadataInContainerCollectionPageAsync(string msUserId,
        string folderId)
    {
        // Returns only the first page of up to 999 contacts; the base class follows the next links
        // with a page iterator. The expand keeps only the extension whose id matches the filter.
        var currentFolderEvents = await GraphProvider.GraphClient.Users[msUserId].ContactFolders[folderId].Contacts
            .Request()
            .Select(s => new { s.Id, s.LastModifiedDateTime })
            .Expand("Extensions($filter=Id eq 'JalveBex')")
            .Top(999)
            .GetAsync();

        return currentFolderEvents;
    }

    protected override async Task<long> GetMetadataInContainerCountAsync(string msUserId, string folderId)
    {
        // Top(1) keeps the payload small, because only the count is wanted. $count=true makes
        // Graph put @odata.count into the response's additional data.
        var ev = GraphProvider.GraphClient.Users[msUserId].ContactFolders[folderId].Contacts.Request().Top(1);
        ev.QueryOptions.Add(new QueryOption("$count", "true"));
        var res = await ev.GetAsync();
        if (!res.AdditionalData.TryGetValue("@odata.count", out var count))
        {
            Logger.WarningWithSource("Can't get count of metadata items for UserDestinationAccountId {UserDestinationAccountId} and folderId {folderId}",
                nameof(ContactMetadataProvider), nameof(GetMetadataInContainerCountAsync), msUserId, folderId);
            // The base retry loop treats zero as "nothing to compare", so it stops after one
            // attempt.
            return 0;
        }

        // The count arrives as a JsonElement, so it is read with GetInt64.
        return ((JsonElement) count).GetInt64();
    }

    protected override Uri GetMetadataURI(string msUserId, string entityId)
    {
        // The request is built only to read its URI for a batch entry. It addresses the contact
        // directly under the user, not under a folder.
        return GraphProvider.GraphClient.Users[msUserId].Contacts[entityId].Request()
            .Select(s => new { s.Id, s.LastModifiedDateTime })
            .Expand("Extensions($filter=Id eq 'JalveBex')").GetHttpRequestMessage().RequestUri ??
               throw new InvalidOperationException("Can't get metadata URI");
    }
}
