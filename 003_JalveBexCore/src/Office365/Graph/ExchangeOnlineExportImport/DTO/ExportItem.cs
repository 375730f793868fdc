/*
 * One exported item with its id, change key, data and any error.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;

public record ExportItem(string ItemId, string ChangeKey, string Data, ErrorItem Error);
