/*
 * Root of the chain that reaches the export and import builders through Mailboxes.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface IExchangeRequestBuilder : IBaseRequestBuilder
{
    IMailboxesCollectionBuilder Mailboxes { get; }
}
