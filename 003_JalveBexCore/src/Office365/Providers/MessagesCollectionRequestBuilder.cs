using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// The channel messages of a URL that Graph gave (a next or delta link of messages/delta), read as one
/// page of channel messages.
/// </summary>
public class MessagesCollectionRequestBuilder(string requestUrl, IBaseClient client)
    : ChannelMessagesCollectionRequestBuilder(requestUrl, client)
{
    public Task<IChannelMessagesCollectionPage> GetAsync(CancellationToken cancellationToken = default) =>
        Request().GetAsync(cancellationToken);
}
