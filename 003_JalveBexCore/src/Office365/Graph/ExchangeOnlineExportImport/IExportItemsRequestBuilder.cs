/*
 * Creates the export items request.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface IExportItemsRequestBuilder : IBaseRequestBuilder
{
    IExportItemsRequest Request();
}
