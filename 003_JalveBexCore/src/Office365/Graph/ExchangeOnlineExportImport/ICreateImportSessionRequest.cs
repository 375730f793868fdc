/*
 * Request whose GetAsync returns an ImportSession; it takes only a cancellation token.
 */
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface ICreateImportSessionRequest : IBaseRequest
{
    Task<ImportSession> GetAsync(CancellationToken cancellationToken);
}
