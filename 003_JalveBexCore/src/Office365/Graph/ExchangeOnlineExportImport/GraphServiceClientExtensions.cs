/*
 * Entry point of the chain: an Exchange() extension on the admin builder starts the export and
 * import URL path.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public static class GraphServiceClientExtensions
{
    public static IExchangeRequestBuilder Exchange(this IAdminRequestBuilder builder)
    {
        return new ExchangeRequestBuilder(builder);
    }
}
