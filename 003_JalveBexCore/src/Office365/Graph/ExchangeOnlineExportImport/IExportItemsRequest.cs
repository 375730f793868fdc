/*
 * Export request that takes a list of item ids.
 */
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface IExportItemsRequest : IBaseRequest
{
    /// <summary>
    /// Returns an ExportItemsCollection for the ids given in one call.
    /// </summary>
    Task<ExportItemsCollection> GetAsync(List<string> itemIds, CancellationToken cancellationToken);
}
