/*
 * Error message and code reported for one item in an export response.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;

public record ErrorItem(string Message, string Code);
