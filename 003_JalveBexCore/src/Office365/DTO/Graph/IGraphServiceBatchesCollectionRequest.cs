using Microsoft.Graph;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.DTO.Graph;
/// <summary>
/// Sends a Graph batch carrying typed keys and typed results.
/// </summary>
public interface IGraphServiceBatchesCollectionRequest : IBaseRequest
{
  /// <summary>
  /// Sends the specified batch.
  /// </summary>
  /// <returns>The batch response.</returns>
  public Task<BatchResponse<TKey, TType>> SendAsync<TKey, TType>(BatchRequest<TKey, TType> body);
}
