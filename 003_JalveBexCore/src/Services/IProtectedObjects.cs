/*
 * Client contract for Selridor protected objects. It creates, reads, updates, moves and deletes
 * objects, streams children as async sequences, looks objects up by external id, and serves delete
 * tasks and delete sessions. Several reads take an optional pointInTime, and the children streams
 * take a size that defaults to 100.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.Services.Enum;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
public interface IProtectedObjects
{
  /// <summary>
  /// Creates the protected object asynchronous.
  /// </summary>
  /// <param name="body">The body.</param>
  /// <returns></returns>
  Task<ProtectedObjectDetails> CreateProtectedObjectAsync(ProtectedObjectRequest body);

  Task<bool> DeleteProtectedObjectAsync(string guid);

  Task<ProtectedObjectDetails> GetProtectedObjectAsync(string guid, long? pointInTime = null);

  Task<ProtectedObjectDetails> GetProtectedObjectWithPathAsync(string guid, long? pointInTime = null);

  /// <summary>
  /// Every filter argument, including the token, is nullable and optional.
  /// </summary>
  IAsyncEnumerable<ProtectedObjectDetails> GetProtectedObjectsChildrenAsync(string guid, long? pointInTime = null, bool? deleted = null, FilterObject? filterObject = null, CancellationToken? token = null, uint size = 100);

  /// <summary>
  /// Unlike the plain children stream, this one has no cancellation token, deleted flag or point in
  /// time.
  /// </summary>
  IAsyncEnumerable<ProtectedObjectDetailsWithVersions> GetProtectedObjectsChildrenWithVersionAsync(string containerGuid, FilterObject? filterObject = null, uint size = 100);

  Task<ProtectedObjectDetails> UpdateProtectedObjectAsync(string guid, ProtectedObjectsPatchRequest body, CancellationToken? cancellationToken = default);

  Task<ProtectedObjectDetails> UpdateExternalSourceIdAsync(string guid, string externalSourceId);

  Task<bool> DeleteContainerAsTaskAsync(string protectedObjectId, CancellationToken cancellationToken);

  /// <summary>
  /// Each call passes the objects already deleted with their versions and a getNext flag; the
  /// entity type is a string here, while GetSessionToDeleteAsync takes the enum.
  /// </summary>
  Task<DeleteTaskResponse> GetStoreObjectsToDeleteAsync(List<DeleteTaskProtectedObjectWithVersion> successfulDeleted, string protectedEntityType, string protectedEntityGuid, bool getNext, CancellationToken cancellationToken);

  /// <summary>
  /// The token comes before the optional lastModified here, unlike most methods in this interface,
  /// where it comes last.
  /// </summary>
  Task DeleteProtectedObjectByExternalIdAsync(string externalId, CancellationToken cancellationToken, long? lastModified = null);

  Task<List<ProtectedObjectDetails>> GetProtectedObjectsByExternalIdAsync(string externalId, FileType? type = null, CancellationToken cancellationToken = default);

  Task<bool> MoveProtectedObjectToParentObject(string guid, string parentGuid);

  /// <summary>
  /// Returns success and failed counts as a named tuple.
  /// </summary>
  Task<(int success, int failed)> GetProtectedObjectContainerCountRecursive(string protectedObjectGuid);

  Task<DeleteSessionResponse.SessionValue> GetSessionToDeleteAsync(
      DeleteSessionRequest.SucessfullyDeletedValue successfullySessionDeleted,
      ProtectedEntityTypeEnum protectedEntityType,
      string protectedEntityGuid,
      bool getNext,
      CancellationToken cancellationToken);

  Task<List<ProtectedObjectDetails>> GetEventOccurrencesAsync(string seriesMasterGuid);
}
