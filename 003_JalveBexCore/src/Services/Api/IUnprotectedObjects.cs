/*
 * Contract for reading, sending and deleting unprotected objects. Reads stream through
 * IAsyncEnumerable, while writes take batches and return a bool.
 */
using JalveBex.Core.Selridor.DTO.Request;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services.Api;

public interface IUnprotectedObjects
{
    Task<bool> DeleteUnprotectedObjectAsync(
        IReadOnlyCollection<UnprotectedObjectRequest> body,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// types defaults to null, and cancellationToken defaults to default in this and the other
    /// members.
    /// </summary>
    IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjectsAsync(
        IReadOnlyCollection<string>? types = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The body is a read-only collection, so this contract gives no way to add to or remove from
    /// the caller's list.
    /// </summary>
    Task<bool> SendUnprotectedObjectsAsync(
        IReadOnlyCollection<UnprotectedObjectRequest> body,
        CancellationToken cancellationToken = default);
}
