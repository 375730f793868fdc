/*
 * Appends exportItems to a mailbox URL; Request() creates the POST request that sends item ids
 * there.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class ExportItemsRequestBuilder : BaseRequestBuilder, IExportItemsRequestBuilder
{
    public ExportItemsRequestBuilder(MailboxRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("exportItems"), builder.Client)
    {
    }
    public IExportItemsRequest Request()
    {
        return new ExportItemsRequest(this);
    }
}
