/*
 * Appends a mailbox id to the mailboxes URL and offers two per-mailbox actions, exportItems and
 * createImportSession, each returning a new builder on each access.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class MailboxRequestBuilder : BaseRequestBuilder, IMailboxRequestBuilder
{
    public MailboxRequestBuilder(MailboxesCollectionBuilder builder, string mailboxId) : base(
        builder.AppendSegmentToRequestUrl(mailboxId), builder.Client)
    {
    }

    public IExportItemsRequestBuilder ExportItems => new ExportItemsRequestBuilder(this);

    public ICreateImportSessionBuilder CreateImportSession => new CreateImportSessionBuilder(this);
}
