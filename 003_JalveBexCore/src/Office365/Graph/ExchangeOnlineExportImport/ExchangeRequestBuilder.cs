/*
 * Builds Microsoft Graph request URLs for the mailbox export and import endpoints by chaining
 * builders, then sends the requests and deserializes the replies. Each builder appends one path
 * segment to its parent's URL and passes the parent's client along, so calls must follow this
 * order: the admin builder's Exchange(), then Mailboxes, then the mailbox indexer, then
 * ExportItems, CreateImportSession or Folders, then Request(), then GetAsync. The export and
 * session requests are JSON POSTs, while the folder listing keeps the base request's default
 * method.
 */
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;

/// <summary>
/// Entry point that hangs the chain off an admin request builder, so callers start from their
/// existing Graph admin builder.
/// </summary>
public static class GraphServiceClientExtensions
{
    public static IExchangeRequestBuilder Exchange(this IAdminRequestBuilder builder)
    {
        return new ExchangeRequestBuilder(builder);
    }
}

public class ExchangeRequestBuilder : BaseRequestBuilder, IExchangeRequestBuilder
{
    /// <summary>
    /// The URL becomes the admin URL plus "/exchange", and the same client is reused for sending.
    /// </summary>
    public ExchangeRequestBuilder(IAdminRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("exchange"), builder.Client)
    {
    }

    public IMailboxesCollectionBuilder Mailboxes => new MailboxesCollectionBuilder(this);
}

public class MailboxesCollectionBuilder : BaseRequestBuilder, IMailboxesCollectionBuilder
{
    public MailboxesCollectionBuilder(ExchangeRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("mailboxes"), builder.Client)
    {
    }

    /// <summary>
    /// The id is appended as a raw path segment, so Mailboxes["abc"] yields
    /// ".../exchange/mailboxes/abc".
    /// </summary>
    public IMailboxRequestBuilder this[string id] => new MailboxRequestBuilder(this, id);
}

public class MailboxRequestBuilder : BaseRequestBuilder, IMailboxRequestBuilder
{
    public MailboxRequestBuilder(MailboxesCollectionBuilder builder, string mailboxId) : base(
        builder.AppendSegmentToRequestUrl(mailboxId), builder.Client)
    {
    }

    /// <summary>
    /// Each of these properties builds a new child builder on every access and keeps no state
    /// between calls.
    /// </summary>
    public IExportItemsRequestBuilder ExportItems => new ExportItemsRequestBuilder(this);

    public ICreateImportSessionBuilder CreateImportSession => new CreateImportSessionBuilder(this);

    public IMailboxFoldersRequestBuilder Folders => new MailboxFoldersRequestBuilder(this);
}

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

public class CreateImportSessionRequest : BaseRequest, ICreateImportSessionRequest
{
    public CreateImportSessionRequest(ICreateImportSessionBuilder builder)
        : base(builder.RequestUrl, builder.Client)
    {
        // POST with no body: GetAsync passes null content.
        Method = HttpMethods.POST;
        ContentType = "application/json; charset=utf-8";
    }

    /// <summary>
    /// Returns whatever SendAsync deserializes, which may be null; unlike the export request, no
    /// exception is raised here.
    /// </summary>
    public async Task<ImportSession?> GetAsync(CancellationToken cancellationToken)
    {
        var session = await SendAsync<ImportSession>(null, cancellationToken, HttpCompletionOption.ResponseContentRead)
            .ConfigureAwait(false);
        return session;
    }
}

public class ExportItemsRequest : BaseRequest, IExportItemsRequest
{
    public ExportItemsRequest(ExportItemsRequestBuilder builder)
        : base(builder.RequestUrl, builder.Client)
    {
        Method = HttpMethods.POST;
        ContentType = "application/json; charset=utf-8";
    }

    /// <summary>
    /// The ids are wrapped in RequestData so the body is an object holding an ItemIds list rather
    /// than a bare array. A null response is turned into an InvalidOperationException, so callers
    /// never receive null.
    /// </summary>
    public async Task<ExportItemsCollection> GetAsync(List<string> itemIds, CancellationToken cancellationToken)
    {
        var requestData = new RequestData(itemIds);

        var responseData = await SendAsync<ExportItemsCollection>(requestData, cancellationToken, HttpCompletionOption.ResponseContentRead)
            .ConfigureAwait(false);
        return responseData ?? throw new InvalidOperationException("Can't get items from Exchange Online Import Export API");
    }
}

/// <summary>
/// Request body shape for exportItems: a single list of item ids.
/// </summary>
internal record RequestData
(
    List<string> ItemIds
);

public class MailboxFoldersRequestBuilder : BaseRequestBuilder, IMailboxFoldersRequestBuilder
{
    /// <summary>
    /// Accepts the interface, so any mailbox builder can be extended with "/folders".
    /// </summary>
    public MailboxFoldersRequestBuilder(IMailboxRequestBuilder builder) : base(
        builder.AppendSegmentToRequestUrl("folders"), builder.Client)
    {
    }

    public IMailboxFoldersRequest Request()
    {
        return new MailboxFoldersRequest(this);
    }
}

public class MailboxFoldersRequest : BaseRequest, IMailboxFoldersRequest
{
    /// <summary>
    /// No Method or ContentType is set, so the base request's defaults apply.
    /// </summary>
    public MailboxFoldersRequest(IMailboxFoldersRequestBuilder builder)
        : base(builder.RequestUrl, builder.Client)
    {
    }

    public async Task<MailboxFolderCollection> GetAsync(CancellationToken cancellationToken) =>
        await SendAsync<MailboxFolderCollection>(null, cancellationToken, HttpCompletionOption.ResponseContentRead)
            .ConfigureAwait(false);
}
