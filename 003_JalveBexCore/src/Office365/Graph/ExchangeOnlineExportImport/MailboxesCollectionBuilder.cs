/*
 * Appends mailboxes to the exchange URL; indexing by a string id yields a builder for that one
 * mailbox.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class MailboxesCollectionBuilder : BaseRequestBuilder, IMailboxesCollectionBuilder
{
    public MailboxesCollectionBuilder(ExchangeRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("mailboxes"), builder.Client)
    {
    }

    public IMailboxRequestBuilder this[string id] => new MailboxRequestBuilder(this, id);
}
