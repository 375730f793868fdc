/*
 * Sends a POST with a JSON content type to the createImportSession URL and deserializes the reply
 * into an ImportSession.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

public class CreateImportSessionRequest : BaseRequest, ICreateImportSessionRequest
{
    public CreateImportSessionRequest(ICreateImportSessionBuilder builder) : base(builder.RequestUrl, builder.Client)
    {
        Method = HttpMethods.POST;
        ContentType = "application/json; charset=utf-8";
    }

    public async Task<ImportSession> GetAsync(CancellationToken cancellationToken)
    {
        // The body is null, so nothing is sent but the URL; the session details come only from the
        // response.
        return await SendAsync<ImportSession>(null, cancellationToken).ConfigureAwait(false);
    }
}
