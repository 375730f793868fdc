using JalveBex.Core.Selridor.DTO.Request;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
/// <summary>
/// Manages objects that are not protected.
/// </summary>
public interface IUnprotectedObjects
{
  /// <summary>
  /// Deletes the unprotected objects asynchronous.
  /// </summary>
  /// <param name="body">The body.</param>
  /// <param name="cancellationToken">The cancellation token.</param>
  /// <returns></returns>
  Task<bool> DeleteUnprotectedObjectAsync(IEnumerable<UnprotectedObjectRequest> body, CancellationToken cancellationToken = default);

  /// <summary>
  /// Gets the asynchronous.
  /// </summary>
  /// <param name="types">The filter.</param>
  /// <param name="cancellationToken">The cancellation token.</param>
  /// <returns></returns>
  IAsyncEnumerable<UnprotectedObjectRequest> GetAllUnprotectedObjectsAsync(IEnumerable<string> types = null, CancellationToken cancellationToken = default);

  /// <summary>
  /// Sends the unprotected objects asynchronous.
  /// </summary>
  /// <param name="body">The body.</param>
  /// <param name="cancellationToken">The cancellation token.</param>
  /// <returns></returns>
  Task<bool> SendUnprotectedObjectsAsync(IEnumerable<UnprotectedObjectRequest> body, CancellationToken cancellationToken = default);
}
