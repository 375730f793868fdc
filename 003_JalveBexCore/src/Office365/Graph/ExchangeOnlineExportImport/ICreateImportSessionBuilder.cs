/*
 * Creates the request that opens an import session.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public interface ICreateImportSessionBuilder : IBaseRequestBuilder
{
    ICreateImportSessionRequest Request();
}
