/*
 * Base class for storage back ends that copies staged files into a GUID-sharded directory layout,
 * reads them back, and deletes single versions or whole objects. Subclasses supply the raw
 * operations: store, read, delete and list. This class builds the storage paths and decides which
 * of those operations to call. StoreObjectsAsync wraps StoreObjectAsync with error mapping and
 * staging-file cleanup. Microfocus providers run all stores concurrently; every other provider
 * stores the objects one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;
using Serilog;
using Serilog.Events;

namespace JalveBex.Core.Office365.Providers.StorageProviders;

public abstract class StorageProvider : IStorageProvider, IReadStreamProvider<GuidStreamParameters>, IDisposable
{
    private readonly ILogger _logger;
    private readonly ErrorHandler _errorHandler;

    /// <summary>
    /// When true, DeleteWithVersionsAsync removes the object directory with one call; otherwise it
    /// lists the directory and deletes each file separately.
    /// </summary>
    protected abstract bool CanDeleteRecursive { get; }
    protected abstract Task StoreAsync(Stream sourceStream, string destinationFilename, CancellationToken cancellationToken);
    protected abstract Task<Stream> GetReadStreamAsync(string sourceFilename, CancellationToken cancellationToken);
    protected abstract Task DeleteAsync(string path, CancellationToken cancellationToken);
    protected abstract Task<List<string>> ListFilesAsync(string path, CancellationToken cancellationToken);

    protected StorageProvider(ILogger logger)
    {
        _logger = logger;
    }

    public virtual void Dispose() { }

    /// <summary>
    /// The base version throws NotImplementedException, so a subclass must override this to serve
    /// reads from a backup path with a session.
    /// </summary>
    protected virtual Task<Stream> GetReadStreamAsync(string sourceFilename, string sessionId, string mountPoint, string stagePath, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Copies the staging file only when the object is marked BackedUp. Size is taken from the
    /// opened file's length before the copy. Objects that are not BackedUp are returned without any
    /// I/O.
    /// </summary>
    public virtual async Task<IStorableObject> StoreObjectAsync(IStageObject stageObject, CancellationToken cancellationToken)
    {
        var storeableObject = stageObject.ToStorableObject();
        if (storeableObject.StorageObject.BackedUp)
        {
            _logger.Debug("Storing object '{Guid}'", storeableObject.StorageObject.Guid);
            var destinationFilename = GetStoreFilename(storeableObject.StorageObject.Guid, storeableObject.StorageObject.VersionGuid);

            await using (var sourceStream = File.OpenRead(stageObject.StageFilename))
            {
                storeableObject.Size = sourceStream.Length;
                await StoreAsync(sourceStream, destinationFilename, cancellationToken);

                _logger.Debug("Stored object '{Guid}'", storeableObject.StorageObject.Guid);
            }
        }

        return storeableObject;
    }
    
    /// <summary>
    /// Results come back in input order. A FailTaskException propagates, and an out-of-space error
    /// becomes DeviceOutOfSpaceException. Any other failure is logged and reported by setting
    /// BackedUp to false instead of throwing.
    /// </summary>
    public virtual async IAsyncEnumerable<T> StoreObjectsAsync<T>(
        IEnumerable<IStageObject> stageObjects,
        [EnumeratorCancellation] CancellationToken cancellationToken) where T : IStorableObject
    {
        async Task<IStorableObject> Handler(IStageObject stageObject)
        {
            var storeableObject = stageObject.ToStorableObject();
            // Objects not marked BackedUp skip storage and keep their staging file.
            if (!storeableObject.StorageObject.BackedUp)
                return storeableObject;

            try
            {
                storeableObject = await StoreObjectAsync(stageObject, cancellationToken);
            }
            catch (FailTaskException)
            {
                throw;
            }
            catch (Exception exception) when (FilesystemStageProvider.IsDeviceOutOfSpaceException(exception))
            {
                throw new DeviceOutOfSpaceException("Out of disk space.", exception);
            }
            catch (Exception ex)
            {
                _logger.ErrorWithSource(ex, "has thrown exception", nameof(StorageProvider), nameof(StoreObjectsAsync));

                // This flags the failed object to the caller instead of aborting the rest of the
                // batch.
                storeableObject.StorageObject.BackedUp = false;
            }
            finally
            {
                // The staging file is removed whether or not the store succeeded.
                FilesystemStageProvider.RemoveFileIfExists(_logger, stageObject.StageFilename);
            }

            return (T) storeableObject;
        }

        // For Microfocus, every handler starts at once. Nothing is yielded until all of them
        // finish, so one rethrown exception ends the enumeration before any result is returned.
        if (this is MicrofocusStorageProvider)
        {
            var tasks = stageObjects.Select(Handler).ToList();
            await Task.WhenAll(tasks);

            foreach (var task in tasks)
                yield return (T)task.Result;
        }
        else
        {
            foreach (var stageObject in stageObjects)
                yield return (T)await Handler(stageObject);
        }
    }

    public async Task DeleteWithVersionsAsync(string guid, CancellationToken cancellationToken)
    {
        var directory = GetPathFromGuid(guid);

        if (CanDeleteRecursive)
            await DeleteAsync(directory, cancellationToken);
        else
        {
            var files = await ListFilesAsync(directory, cancellationToken);
            foreach (var filepath in files)
                await DeleteAsync(filepath, cancellationToken);
        }
    }

    public async Task DeleteVersion(string guid, string versionGuid, CancellationToken cancellation)
    {
        var filepath = GetStoreFilename(guid, versionGuid);
        await DeleteAsync(filepath, cancellation);
    }


    /// <summary>
    /// Splits the guid into three two-character directory levels plus the rest, so "abcdef1234"
    /// becomes "ab/cd/ef/1234" (with the platform separator). A guid shorter than six characters
    /// fails the range slicing.
    /// </summary>
    public static string GetPathFromGuid(string guid)
    {
        if (string.IsNullOrEmpty(guid))
            throw new ArgumentException(nameof(guid));

        return Path.Combine(guid[..2], guid[2..4], guid[4..6], guid[6..]);
    }

    /// <summary>
    /// Each version is a file named by its versionGuid inside the object's directory, e.g.
    /// "ab/cd/ef/1234/v1".
    /// </summary>
    protected static string GetStoreFilename(string guid, string versionGuid)
    {
        return Path.Combine(GetPathFromGuid(guid), versionGuid);
    }

    public async Task<Stream> GetReadStreamAsync(GuidStreamParameters parameters, CancellationToken cancellationToken)
    {
        var sourceFilename = GetStoreFilename(parameters.Guid, parameters.VersionGuid);
        // Both values must be non-empty to take the backup route; the backup path is then prefixed
        // to the sharded filename.
        if (!string.IsNullOrEmpty(parameters.SessionId) && !string.IsNullOrEmpty(parameters.BackupPath))
        {
            var sourceFilenameFromBackup = Path.Combine(parameters.BackupPath, sourceFilename);
            return await GetReadStreamAsync(sourceFilenameFromBackup, parameters.SessionId, parameters.MountPoint, parameters.StagePath, cancellationToken);
        }

        return await GetReadStreamAsync(sourceFilename, cancellationToken);
    }
}
