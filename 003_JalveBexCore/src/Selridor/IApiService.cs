/*
 * Minimal disposable server API contract that reads the server version; the cancellation token is
 * nullable, so callers may pass none.
 */
using JalveBex.Core.DataModel;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Enum;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Selridor
{
    public interface IApiService : IDisposable
    {
        Task<string> GetServerVersionAsync(CancellationToken? cancellationToken = default);
    }
}
