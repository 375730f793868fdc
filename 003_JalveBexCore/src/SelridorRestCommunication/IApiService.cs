/*
 * Fetches the server version either asynchronously, with an optional nullable token, or
 * synchronously; implementers must also be disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.SelridorRestCommunication
{
    /// <summary>
    /// Gets the server version
    /// </summary>
    public interface IApiService : IDisposable
    {
        Task<string> GetServerVersionAsync(CancellationToken? cancellationToken = null);
        string GetServerVersion();
    }
}
