/*
 * Per-mailbox builder that branches to export or to import-session creation.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface IMailboxRequestBuilder : IBaseRequestBuilder
{
    IExportItemsRequestBuilder ExportItems { get; }
    ICreateImportSessionBuilder CreateImportSession { get; }
}
