/*
 * Exports and imports Exchange Online mailbox items through Microsoft Graph admin endpoints.
 * InitializeAsync must run first: it resolves the primary mailbox id that every later request
 * addresses. Export sends up to twenty ids in one request and decodes each returned base64
 * payload. Import posts one item at a time as base64 JSON to the URL of an import session, which
 * is cached and renewed under a semaphore shortly before it expires.
 */
using System.Text;
using System.Text.Json;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Graph;
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport;
using JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;
using JalveBex.Core.Office365.Graph.ExchangeSettings;
using JalveBex.Core.Office365.Providers;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

public class ExchangeOnlineImportExportProvider : IExchangeOnlineImportExportProvider {
    /// <summary>
    /// Upper bound on ids per ExportItemsAsync call; a list of 21 ids throws before any request is
    /// sent.
    /// </summary>
    private const int MAX_ITEMS_IN_EXPORT = 20;

    /// <summary>
    /// Renewal margin for import sessions: one expiring at 10:00 UTC is replaced by any call made
    /// after 09:58 UTC.
    /// </summary>
    private static readonly TimeSpan ExpirationOverlapPeriod = TimeSpan.FromMinutes(2);

    private readonly IMSGraphProvider _graphProvider;
    private readonly ILogger _logger;
    private readonly JsonSerializerOptions _importSerializerOptions;

    /// <summary>
    /// Set by InitializeAsync; until then PrimaryMailboxId throws InvalidOperationException, so
    /// exports and imports fail.
    /// </summary>
    private string? _primaryMailboxId;

    private string PrimaryMailboxId => _primaryMailboxId
        ?? throw new InvalidOperationException($"'{nameof(ExchangeOnlineImportExportProvider)}' is not initialized");

    /// <summary>
    /// Lets only one caller at a time check and replace the cached import session.
    /// </summary>
    private readonly SemaphoreSlim _importSessionSemaphore = new(1);
    private ImportSession? _importSession;
    /// <summary>
    /// Import requests go straight to the session's ImportUrl with this client rather than through
    /// the Graph client.
    /// </summary>
    private readonly HttpClient _importItemHttpClient = new();

    public ExchangeOnlineImportExportProvider(IMSGraphProvider graphProvider,
                                              ILogger logger) {
        _graphProvider = graphProvider;
        _logger = logger;
        // Case-insensitive names let the import response JSON bind to ImportItem regardless of
        // property casing.
        _importSerializerOptions = new() {
            PropertyNameCaseInsensitive = true,
        };
    }

    public async Task InitializeAsync(string userId, CancellationToken cancellationToken) {
        ResponseData mailboxSettings = await _graphProvider.GraphClient
            .Users[userId]
            .Settings
            .Exchange()
            .Request()
            .GetAsync(userId, cancellationToken);

        // An empty or missing id throws and leaves _primaryMailboxId unset.
        _primaryMailboxId = !string.IsNullOrEmpty(mailboxSettings.PrimaryMailboxId)
            ? mailboxSettings.PrimaryMailboxId
            : throw new InvalidOperationException("Missing value of 'PrimaryMailboxId'");
    }

    /// <summary>
    /// Returns one response per requested id, in request order; an id with no entry or no data
    /// yields a response without content instead of an exception.
    /// </summary>
    public async Task<List<MessagesBytesResponse>> ExportItemsAsync(List<string> itemIds, CancellationToken cancellationToken) {
        if (itemIds.Count > MAX_ITEMS_IN_EXPORT) {
            throw new ArgumentOutOfRangeException($"Support only {MAX_ITEMS_IN_EXPORT} for request");
        }

        List<MessagesBytesResponse> results = new();

        ExportItemsCollection exportItemsCollection = await _graphProvider.GraphClient
            .Admin
            .Exchange()
            .Mailboxes[PrimaryMailboxId]
            .ExportItems
            .Request()
            .GetAsync(itemIds, cancellationToken);

        foreach (string itemId in itemIds) {
            // Matches the response entry by item id; two entries with the same id would make
            // SingleOrDefault throw.
            ExportItem? currentObject = exportItemsCollection.Value.SingleOrDefault(w => w.ItemId == itemId);
            if (currentObject is null) {
                _logger.ErrorWithSource(
                    $"Can't find response for item with Id: '{{ItemId}}'",
                    nameof(ExchangeOnlineImportExportProvider),
                    nameof(ExportItemsAsync),
                    itemId);

                results.Add(new MessagesBytesResponse(itemId, false, false, false, null));

                continue;
            }

            // An entry without Data counts as a per-item failure; its Error, or an empty object
            // when there is none, is logged as structured data.
            if (currentObject.Data is null) {
                _logger.ErrorWithSource(
                    $"Can't get data for item with Id: '{{ItemId}}'. Error: '{{@Error}}'",
                    nameof(ExchangeOnlineImportExportProvider),
                    nameof(ExportItemsAsync),
                    itemId,
                    currentObject.Error ?? new object());

                results.Add(new MessagesBytesResponse(itemId, false, false, false, null));

                continue;
            }

            // Exported data arrives base64-encoded and is decoded to raw bytes here.
            results.Add(new MessagesBytesResponse(itemId, true, false, false, Convert.FromBase64String(currentObject.Data)));
        }

        return results;
    }

    public async Task<string> ImportItemAsync(string currentMailFolderId, Stream currentObjectStream, CancellationToken cancellationToken) {
        // Must come before building the request, which reads _importSession and throws if it is
        // null.
        await RefreshSessionAsync(cancellationToken);

        using HttpRequestMessage request = await CreateImportRequestAsync(currentMailFolderId, currentObjectStream, cancellationToken);

        using HttpResponseMessage response = await _importItemHttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);

        // The body is parsed before the status check so a failed response can still report its
        // error code and message.
        ImportItem importResponse = JsonSerializer.Deserialize<ImportItem>(
                 await response.Content.ReadAsStringAsync(cancellationToken),
                 _importSerializerOptions)
             ?? throw new InvalidOperationException("Can't deserialize to ImportItem");

        if (!response.IsSuccessStatusCode) {
            throw new InvalidOperationException(
                $"Can't restore item. ErrorCode: {importResponse.Error?.Code}, ErrorMessage: '{importResponse.Error?.Message}'");
        }

        // An empty item id in the response is treated as a failed import.
        return !string.IsNullOrEmpty(importResponse.ItemId)
            ? importResponse.ItemId
            : throw new InvalidOperationException("Missing import item id");
    }

    private async Task RefreshSessionAsync(CancellationToken cancellationToken) {
        try {
            await _importSessionSemaphore.WaitAsync(cancellationToken);

            // A new session is requested when none is cached or the cached one is within the
            // overlap period of its expiration.
            if (_importSession is null || SessionIsExpired()) {
                _importSession = await _graphProvider.GraphClient
                    .Admin
                    .Exchange()
                    .Mailboxes[PrimaryMailboxId]
                    .CreateImportSession
                    .Request()
                    .GetAsync(cancellationToken);
            }
        } finally {
            _importSessionSemaphore.Release();
        }
    }

    private bool SessionIsExpired() {
        // Comparing against now plus ExpirationOverlapPeriod drops a session before it can expire
        // during a request.
        return _importSession is null || _importSession.ExpirationDateTime <
               DateTimeOffset.UtcNow.Add(ExpirationOverlapPeriod);
    }

    private async Task<HttpRequestMessage> CreateImportRequestAsync(string currentMailFolderId, Stream currentObjectStream,
                                                                    CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(_importSession, nameof(_importSession));

        // The whole stream is read into memory and base64-encoded for the JSON body.
        string itemData =  Convert.ToBase64String(await currentObjectStream.ToByteArrayAsync(cancellationToken));

        string requestJson = JsonSerializer.Serialize(new CreateImportItem(currentMailFolderId, itemData), _importSerializerOptions);

        // The body carries the folder id, the data and the fixed mode from CreateImportItem.
        HttpRequestMessage request = new(HttpMethod.Post, _importSession.ImportUrl) {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
        };

        return request;
    }
}

/// <summary>
/// Body of one import request; Mode is serialized alongside FolderId and Data and is always
/// "create".
/// </summary>
internal record CreateImportItem(string FolderId, string Data) {
    public string Mode => "create";
}
