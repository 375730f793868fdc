/*
 * Immutable positional record pairing an ImportUrl string with an ExpirationDateTime that keeps
 * its UTC offset.
 */
using System;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO
{
    public record ImportSession(string ImportUrl, DateTimeOffset ExpirationDateTime);
}
