/*
 * Immutable positional record holding an item's ItemId and ChangeKey strings together with an
 * ErrorItem.
 */
namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO
{
    public record ImportItem(string ItemId, string ChangeKey, ErrorItem Error);
}
