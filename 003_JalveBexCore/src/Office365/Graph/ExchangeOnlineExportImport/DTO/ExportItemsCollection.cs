/*
 * Export response body, holding the exported items in its Value list.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;

public record ExportItemsCollection(List<ExportItem> Value);
