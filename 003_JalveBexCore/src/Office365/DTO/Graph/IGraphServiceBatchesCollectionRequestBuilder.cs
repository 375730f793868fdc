namespace JalveBex.Core.Office365.DTO.Graph;
/// <summary>
/// Creates the batch request used for sending.
/// </summary>
public interface IGraphServiceBatchesCollectionRequestBuilder
{
  /// <summary>
  /// Builds the request.
  /// </summary>
  /// <returns>The request.</returns>
  IGraphServiceBatchesCollectionRequest Request();
}
