using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

/// <summary>
/// Indexing by mailbox id yields the request builder for that mailbox.
/// </summary>
public interface IMailboxesCollectionBuilder : IBaseRequestBuilder
{
    IMailboxRequestBuilder this[string id] { get; }
}
