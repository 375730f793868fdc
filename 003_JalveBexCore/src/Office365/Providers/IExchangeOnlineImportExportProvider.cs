/*
 * Exchange export and import of items through byte streams. Only InitializeAsync takes a user id;
 * the export and import methods take none.
 */
using JalveBex.Core.Office365.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Providers;

public interface IExchangeOnlineImportExportProvider
{
    Task InitializeAsync(string userId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns one MessagesBytesResponse list for all the ids given in one call.
    /// </summary>
    Task<List<MessagesBytesResponse>> ExportItemsAsync(List<string> itemIds, CancellationToken cancellationToken);

    /// <summary>
    /// Imports one item stream into the given mail folder and returns a string.
    /// </summary>
    Task<string> ImportItemAsync(string currentMailFolderId, Stream currentObjectStream,
        CancellationToken cancellationToken);
}
