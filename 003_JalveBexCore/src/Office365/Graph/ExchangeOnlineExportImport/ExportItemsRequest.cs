/*
 * Posts a list of item ids to a mailbox's exportItems URL and returns the deserialized collection
 * of exported items. The ids are wrapped in a RequestData record, which becomes the JSON body.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class ExportItemsRequest : BaseRequest, IExportItemsRequest
{
    public ExportItemsRequest(ExportItemsRequestBuilder builder) : base(builder.RequestUrl, builder.Client)
    {
        Method = HttpMethods.POST;
        ContentType = "application/json; charset=utf-8";
    }

    public async Task<ExportItemsCollection> GetAsync(
        List<string> itemIds,
        CancellationToken cancellationToken)
    {
        var requestData = new RequestData(itemIds);
        // A null deserialized response becomes an InvalidOperationException, so callers receive
        // either a collection or an exception, never null.
        return await SendAsync<ExportItemsCollection>(requestData, cancellationToken).ConfigureAwait(false) ??
               throw new InvalidOperationException(
                   "Can't get items from Exchange Online Import Export API");
    }
}

internal record RequestData(List<string> ItemIds);
