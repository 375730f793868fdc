/*
 * Builds the URL for a mailbox's createImportSession action by appending that segment to the
 * mailbox builder's URL, and hands it to a POST request.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class CreateImportSessionBuilder : BaseRequestBuilder, ICreateImportSessionBuilder
{
    public CreateImportSessionBuilder(MailboxRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("createImportSession"), builder.Client)
    {
    }

    public ICreateImportSessionRequest Request()
    {
        return new CreateImportSessionRequest(this);
    }
}
