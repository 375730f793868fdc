/*
 * Appends an exchange segment to the admin builder's URL; its Mailboxes property continues the
 * chain with a mailboxes segment.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class ExchangeRequestBuilder : BaseRequestBuilder, IExchangeRequestBuilder
{
    public ExchangeRequestBuilder(IAdminRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("exchange"), builder.Client)
    {
    }
    public IMailboxesCollectionBuilder Mailboxes => new MailboxesCollectionBuilder(this);
}
