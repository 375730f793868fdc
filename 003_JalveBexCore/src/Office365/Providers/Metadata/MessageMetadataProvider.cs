/*
 * Adapts MetadataProvider to Graph mail messages: it supplies the mail-folder listing, the message
 * count and a request URI for each message, which is used for batching.
 */
namespace JalveBex.Core.Office365.Providers.Metadata;

using Microsoft.Graph;
using DTO;
using Serilog;
using Configuration = JalveBex.Core.DTO.Configuration;

public class MessageMetadataProvider : MetadataProvider<Message>
{
    public MessageMetadataProvider(ILogger logger, Configuration configuration, IMSGraphProvider graphProvider) : base(
        logger, configuration, graphProvider)
    {
    }

    /// <summary>
    /// First page of a mail folder, with id, last-modified time and the JalveBex extension only.
    /// </summary>
    protected override async Task<ICollectionPage<Message>> GetMetadataInContainerCollectionPageAsync(string msUserId,
        string folderId)
    {
        // Only the first page of up to 999 messages is requested here; the page iterator in the
        // base class fetches the remaining pages.
        var currentFolderEvents = await GraphProvider.GraphClient.Users[msUserId].MailFolders[folderId].Messages
            .Request()
            .Select(s => new { s.Id, s.LastModifiedDateTime })
            .Expand("Extensions($filter=Id eq 'JalveBex')")
            .Top(999)
            .GetAsync();

        return currentFolderEvents;
    }

    protected override async Task<long> GetMetadataInContainerCountAsync(string msUserId, string folderId)
    {
        // Requests a single message with $count=true, so the response carries @odata.count for the
        // whole folder while the payload stays small.
        var ev = GraphProvider.GraphClient.Users[msUserId].MailFolders[folderId].Messages.Request().Top(1);
        ev.QueryOptions.Add(new QueryOption("$count", "true"));
        var res = await ev.GetAsync();
        if (!res.AdditionalData.TryGetValue("@odata.count", out var count))
        {
            Logger.Warning("Can't get count of metadata items");
            // A result of 0 makes the base retry loop accept whatever one listing pass returns.
            return 0;
        }

        return ((System.Text.Json.JsonElement) count).GetInt64();
    }

    protected override Uri GetMetadataURI(string msUserId, string entityId)
    {
        // Addresses the message directly under the user, without a folder. Only the URI is used,
        // as a batch entry.
        return GraphProvider.GraphClient.Users[msUserId].Messages[entityId].Request()
            .Select(s => new { s.Id, s.LastModifiedDateTime })
            .Expand("Extensions($filter=Id eq 'JalveBex')").GetHttpRequestMessage().RequestUri ??
               throw new InvalidOperationException("Missing request uri");
    }
}
