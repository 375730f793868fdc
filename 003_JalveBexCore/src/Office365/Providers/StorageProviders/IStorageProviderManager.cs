/*
 * Resolves storage providers for a task and user through the Selridor REST service, either all of
 * them keyed by string or only the first. The manager itself is disposable.
 */
using JalveBex.Core.Selridor;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.StorageProviders;

public interface IStorageProviderManager : IDisposable
{
  public Task<Dictionary<string, IStorageProvider>> GetAllAsync(IPublicSelridorRestService service, IAdditionalProperties task, string userId, CancellationToken cancellationToken);

  public Task<IStorageProvider> GetFirstAsync(IPublicSelridorRestService service, IAdditionalProperties task, string userId, CancellationToken cancellationToken);
}
