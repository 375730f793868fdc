/*
 * Opens a read stream from parameters of type T; T is contravariant.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.StorageProviders;

public interface IReadStreamProvider<in T>
{
  Task<Stream> GetReadStreamAsync(T parameters, CancellationToken cancellationToken);
}
