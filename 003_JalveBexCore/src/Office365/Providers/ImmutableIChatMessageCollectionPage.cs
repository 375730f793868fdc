using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// A page without messages, for a listing that gave none.
/// </summary>
public static class ImmutableIChatMessageCollectionPage
{
    public static IChannelMessagesCollectionPage Empty { get; } = new ChannelMessagesCollectionPage();
}
