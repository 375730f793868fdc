/*
 * Storage backend contract. It stores staged objects one at a time or as an async stream of stored
 * results, and deletes either a single version or an object with all its versions. Content is read
 * back by GuidStreamParameters through the inherited stream method.
 */
using JalveBex.Core.Office365.Providers.StageProviders;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.StorageProviders;

public interface IStorageProvider : IReadStreamProvider<GuidStreamParameters>, IDisposable
{
  Task<IStorableObject> StoreObjectAsync(IStageObject stageObject, CancellationToken cancellationToken);
  IAsyncEnumerable<T> StoreObjectsAsync<T>(IEnumerable<IStageObject> stageObjects, CancellationToken cancellationToken) where T : IStorableObject;
  Task DeleteVersion(string guid, string versionGuid, CancellationToken cancellation);
  Task DeleteWithVersionsAsync(string guid, CancellationToken cancellationToken);
}
