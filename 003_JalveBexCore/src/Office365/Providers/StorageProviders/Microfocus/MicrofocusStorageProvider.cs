/*
 * Turns single backup and restore requests into batched runs of the MicroFocusCliWrapper, with one
 * background loop, started by the constructor, doing all the batching. StoreObjectAsync and the
 * session-aware GetReadStreamAsync only enqueue a request and then poll once a second for a result
 * keyed by that request's guid. The loop takes batches from the queues, starts RunBackupAsync or
 * RunRestoreAsync, and copies each finished task's per-item results into the finished
 * dictionaries. A batch starts when a queue reaches the batch size or when the interval has
 * passed. Dispose cancels the shared token, which ends the loop, the CLI calls and the callers
 * still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders.Models;
using Newtonsoft.Json;
using Serilog;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus
{
    public class MicrofocusStorageProvider : StorageProvider
    {
        /// <summary>
        /// Static, so every instance shares it, and each constructor that loads a config file
        /// overwrites it for all instances. A batch never holds more items than this.
        /// </summary>
        private static int _maxBatchItemsCount = 1000;

        /// <summary>
        /// Evaluated once, when the type is initialised and before any constructor has read the
        /// config file, so it stays at 1000 * 4 = 4000 even after _maxBatchItemsCount is changed.
        /// </summary>
        public static int BufferItemsCount { get; } = _maxBatchItemsCount * 4;

        private readonly ILogger _logger;
        private readonly MicroFocusCliWrapper _cliWrapper;

        /// <summary>
        /// Filled by StoreObjectAsync and drained only by the worker loop, up to
        /// _maxBatchItemsCount items at a time.
        /// </summary>
        private readonly ConcurrentQueue<IStageObject> _objectsToBackup = new();

        /// <summary>
        /// Pending restore requests, grouped by backup session id, because one restore run of the
        /// CLI works against a single session and mount point.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentQueue<RestoreObject>> _objectsToRestore = new();

        /// <summary>
        /// Enqueueing in GetReadStreamAsync and removing a session's queue in CollectRestoreBatch
        /// both take this lock. A request therefore can't land in a queue the worker has just taken
        /// out of the dictionary; a later request gets a new queue through GetOrAdd instead.
        /// </summary>
        private readonly object _restoreQueueLock = new();

        private readonly TimeSpan _defaultWaitTime = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Running batch tasks are added and pruned only inside WorkerTask. Dispose reads them
        /// after the worker has stopped.
        /// </summary>
        private readonly List<Task<List<MicrofocusStorageObject>>> _runningBackups = new();
        private readonly List<Task<List<RestoreObject>>> _runningRestore = new();

        private readonly Task _workerTask;

        /// <summary>
        /// Results keyed by the stage object's TempGuid or the restore request's Guid. Each waiting
        /// caller removes its own entry, so a result is consumed once. An entry whose caller has
        /// already given up stays here and is reported by Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, MicrofocusStorageObject> _finishedBackups = new();
        private readonly ConcurrentDictionary<string, RestoreObject> _finishedRestore = new();

        /// <summary>
        /// Cancelled only by Dispose. It ends the worker loop, the CLI calls and the polling in the
        /// WaitFor methods.
        /// </summary>
        private CancellationTokenSource _disposeCancellationTokenSource = new();

        /// <summary>
        /// The directories hold the restored files that GetReadStreamAsync opens and returns as
        /// streams, so they are deleted only in Dispose and not when the batch ends.
        /// </summary>
        private readonly List<string> _restoreSessionPaths = new();

        private TimeSpan _intervalTime = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Reset on every enqueue in StoreObjectAsync, so a partial backup batch waits until the
        /// queue has had no new items for longer than _intervalTime.
        /// </summary>
        private DateTime _lastStorageDateTime = DateTime.Now;
        /// <summary>
        /// Reset only when a timed restore batch is started, so a restore batch below the full size
        /// goes out at most once per interval.
        /// </summary>
        private DateTime _lastRestoreDateTime = DateTime.Now;

        public MicrofocusStorageProvider(ILogger logger, MicrofocusStorageProviderConfig config) : base(logger)
        {
            // A missing or bad performance file must not stop the provider. Any failure is only
            // logged, and the defaults of 1000 items and one minute stay in effect.
            try
            {
                var values = MicrofocusStorageProviderPerformanceConfig.Load("Dataprotector.json");
                if (values is not null)
                {
                    logger.Warning("Readed configuration for {ProviderName} from file. Values: {@Values}", nameof(MicrofocusStorageObject), values);

                    _maxBatchItemsCount = values.MaxBatchItemsCount;
                    _intervalTime = values.IntervalTime;
                }
            }
            catch (Exception e)
            {
                logger.WarningWithSource(e, "throws exception");
            }

            _logger = logger;
            _cliWrapper = new MicroFocusCliWrapper(logger, config.Client, config.Device, config.LogDir);

            // Started last, because the loop uses _cliWrapper and the loaded batch settings. The
            // call returns at the loop's first await.
            _workerTask = WorkerTask();
        }

        public override void Dispose()
        {
            // These checks only log what is still pending. Pending work is dropped, not finished.
            if (!_objectsToBackup.IsEmpty)
            {
                _logger.WarningWithSource("{variable} is not empty while disposing", nameof(_objectsToBackup));
            }

            if (_runningBackups.Count > 0)
            {
                _logger.WarningWithSource("{variable} is not empty while disposing", nameof(_runningBackups));
            }

            if (_runningRestore.Count > 0)
            {
                _logger.WarningWithSource("{variable} is not empty while disposing", nameof(_runningRestore));
            }

            if (_finishedBackups.Count > 0)
            {
                _logger.WarningWithSource("{variable} is not empty while disposing", nameof(_finishedBackups));
            }

            if (_finishedRestore.Count > 0)
            {
                _logger.WarningWithSource("{variable} is not empty while disposing", nameof(_finishedRestore));
            }

            // The queues are cleared before cancelling, so nothing queued is sent to the CLI.
            // Callers waiting on those items throw OperationCanceledException at their next poll.
            _objectsToBackup.Clear();
            _objectsToRestore.Clear();

            _disposeCancellationTokenSource.Cancel();
            // The worker must end before the running lists are copied, because only the worker
            // changes them. Its Delay takes no token, so this can take up to one second.
            Task.WaitAll(_workerTask);

            // Running batches got the same token in their CLI calls. They are awaited so their
            // temporary directories are cleaned up before the process goes on.
            Task[] runningTasks = _runningBackups.ToArray();
            try
            {
                Task.WaitAll(runningTasks);
            }
            catch (AggregateException e)
            {
                _logger.WarningWithSource(e, "waiting for running backups");
            }

            runningTasks = _runningRestore.ToArray();
            try
            {
                Task.WaitAll(runningTasks);
            }
            catch (AggregateException e)
            {
                _logger.WarningWithSource(e, "waiting for running restores");
            }

            _disposeCancellationTokenSource.Dispose();

            // The same path can appear once per request in a batch. After the first delete, the
            // later ones fail and are only logged.
            foreach (var restorePath in _restoreSessionPaths)
            {
                try
                {
                    Directory.Delete(restorePath, true);
                }
                catch (Exception e)
                {
                    _logger.WarningWithSource(e, "cleaning temporary directory");
                }
            }
            base.Dispose();
        }

        /// <summary>
        /// Objects are stored in CLI sessions, not as single deletable files, so recursive deletion
        /// is reported as unavailable.
        /// </summary>
        protected override bool CanDeleteRecursive => false;

        /// <summary>
        /// Stream-level storage is not available. Data goes in only through StoreObjectAsync and
        /// comes out only through the GetReadStreamAsync overload that takes a session id.
        /// </summary>
        protected override Task StoreAsync(Stream sourceStream, string destinationFilename, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        protected override Task<Stream> GetReadStreamAsync(
            string sourceFilename,
            CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// sourceFilename is the file's path inside the backup session. It is queued with a new
        /// guid and restored by the worker in a batch, and the method returns only when the
        /// restored copy exists under stagePath.
        /// </summary>
        protected override async Task<Stream> GetReadStreamAsync(
            string sourceFilename,
            string sessionId,
            string mountPoint,
            string stagePath,
            CancellationToken cancellationToken)
        {
            var restoreObject = new RestoreObject(Guid.NewGuid().ToString(), sessionId, mountPoint, sourceFilename, stagePath);

            lock (_restoreQueueLock)
            {
                _objectsToRestore.GetOrAdd(sessionId, _ => new ConcurrentQueue<RestoreObject>()).Enqueue(restoreObject);
            }

            var finishObject = await WaitForFinishRestoreAsync(restoreObject, cancellationToken);
            if (!finishObject.Restored)
            {
                // A failed restore from a plain wrapper exception has no Reason, so the message
                // then ends after the path.
                throw new InvalidOperationException($"Can't restore object: '{finishObject.BackupPath}'. {finishObject.Reason}");
            }

            // The file is opened from the batch directory, which stays until Dispose removes it.
            return File.OpenRead(finishObject.RestoreFilename!);
        }

        protected override Task DeleteAsync(string path, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        protected override Task<List<string>> ListFilesAsync(string path, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The caller waits here until its item's batch has finished. A failed backup comes back
        /// with BackedUp false rather than throwing; only a critical CLI failure raises
        /// CriticalException.
        /// </summary>
        public override async Task<IStorableObject> StoreObjectAsync(IStageObject stageObject, CancellationToken cancellationToken)
        {
            _objectsToBackup.Enqueue(stageObject);
            _lastStorageDateTime = DateTime.Now;

            IStorableObject s = stageObject.ToStorableObject();
            s.StorageObject = await WaitForFinishBackupAsync(stageObject, cancellationToken);
            s.Size = s.StorageObject.Size;

            return s;
        }

        public Task DeleteSessionAsync(string sessionId, CancellationToken cancellationToken)
        {
            return _cliWrapper.DeleteSessionAsync(sessionId, cancellationToken);
        }

        /// <summary>
        /// Polls once a second until the worker has published a result for this TempGuid.
        /// Cancelling either token throws OperationCanceledException, and the result, if it arrives
        /// later, stays in _finishedBackups.
        /// </summary>
        private async Task<MicrofocusStorageObject> WaitForFinishBackupAsync(
            IStageObject stageObject,
            CancellationToken cancellationToken)
        {
            MicrofocusStorageObject finishedBackup;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                _disposeCancellationTokenSource.Token.ThrowIfCancellationRequested();

                await Task.Delay(_defaultWaitTime, cancellationToken);
            }
            while (!_finishedBackups.TryRemove(stageObject.TempGuid, out finishedBackup));

            // A critical error is copied into every object of the batch, so each waiting caller
            // gets its own CriticalException.
            if (finishedBackup.CriticalException is not null)
            {
                throw new CriticalException(finishedBackup.CriticalException);
            }

            return finishedBackup;
        }

        /// <summary>
        /// Same polling as WaitForFinishBackupAsync, keyed by the request's own Guid, so two
        /// requests for the same backup path get separate results.
        /// </summary>
        private async Task<RestoreObject> WaitForFinishRestoreAsync(
            RestoreObject restoreObject,
            CancellationToken cancellationToken)
        {
            RestoreObject finishRestore;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                _disposeCancellationTokenSource.Token.ThrowIfCancellationRequested();

                await Task.Delay(_defaultWaitTime, cancellationToken);
            }
            while (!_finishedRestore.TryRemove(restoreObject.Guid, out finishRestore));

            if (finishRestore.CriticalException is not null)
            {
                throw new CriticalException(finishRestore.CriticalException);
            }

            return finishRestore;
        }

        /// <summary>
        /// Each pass sleeps one second, then may start one backup batch, collects finished backups,
        /// may start one restore batch for a single session, and collects finished restores. For
        /// example, 2500 queued items go out as 1000 and 1000 in two passes, and the last 500 wait
        /// for the interval rule. An exception from any step is logged and the loop goes on.
        /// </summary>
        private async Task WorkerTask()
        {
            while (!_disposeCancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(_defaultWaitTime);

                    // Backup
                    if (ShouldCollectBackupObjects())
                    {
                        var batchId = Guid.NewGuid().ToString();
                        var objectsToBackup = CollectBackupBatch();
                        // Not awaited: the batch runs alongside the loop, and later passes pick up
                        // its result once the task is complete.
                        _runningBackups.Add(RunBackupAsync(batchId, objectsToBackup));
                    }

                    var finishedBackups = _runningBackups.Where(w => w.IsCompleted).ToList();
                    if (finishedBackups.Count > 0)
                    {
                        foreach (var finished in finishedBackups)
                        {
                            _runningBackups.Remove(finished);
                            foreach (var storageObject in finished.Result)
                            {
                                // TryAdd keeps the first result if a TempGuid repeats.
                                _finishedBackups.TryAdd(storageObject.TempGuid, storageObject);
                            }
                        }
                    }

                    // Restore
                    var sessionInformations = GetRestorableSessionInformations();
                    if (sessionInformations.sessionId is not null)
                    {
                        var batchId = Guid.NewGuid().ToString();
                        var restoreObjects = CollectRestoreBatch(sessionInformations.sessionId);
                        _runningRestore.Add(RunRestoreAsync(sessionInformations.sessionId, sessionInformations.mountPoint, batchId, restoreObjects));
                    }

                    var finishedRestore = _runningRestore.Where(w => w.IsCompleted).ToList();
                    if (finishedRestore.Count > 0)
                    {
                        foreach (var finished in finishedRestore)
                        {
                            _runningRestore.Remove(finished);
                            foreach (var restore in finished.Result)
                            {
                                _finishedRestore.TryAdd(restore.Guid, restore);
                            }
                        }

                        continue;
                    }
                }
                catch (Exception e)
                {
                    _logger.ErrorWithSource(e, "throws exception");
                }
            }
        }

        /// <summary>
        /// Every staged object gets exactly one result, so every caller polling by TempGuid is
        /// answered. Files are moved under &lt;stage dir&gt;/Microfocus/&lt;batchId&gt;, sent to
        /// the CLI as one batch, and the batch directories are deleted in finally, whatever the
        /// outcome.
        /// </summary>
        private async Task<List<MicrofocusStorageObject>> RunBackupAsync(string batchId, List<IStageObject> stageObjects)
        {
            var result = new List<MicrofocusStorageObject>();
            var storageObjectsDictionary = new Dictionary<string, MicrofocusStorageObject>();

            MicroFocusCliWrapper.BatchBackupResult? backupResult = null;

            var batchPaths = new HashSet<string>();

            try
            {
                foreach (var stageObject in stageObjects)
                {
                    var parent = Path.GetDirectoryName(stageObject.StageFilename)!;
                    var path = Path.Combine(parent, "Microfocus", batchId);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    batchPaths.Add(path);

                    // BackedUp starts from the stage object's own value and is only ever turned
                    // false below.
                    var resultObject = new MicrofocusStorageObject(new StorageObject(stageObject.BackedUp, stageObject.TempGuid, stageObject.Guid, stageObject.VersionGuid, stageObject.Size))
                    {
                        BackupPath = path
                    };

                    result.Add(resultObject);

                    try
                    {
                        var backupFilename = Path.Combine(path, GetStoreFilename(resultObject.Guid, resultObject.VersionGuid));
                        var backupDirectory = Path.GetDirectoryName(backupFilename)!;
                        if (!Directory.Exists(backupDirectory))
                        {
                            Directory.CreateDirectory(backupDirectory);
                        }

                        // File.Move throws if the target exists. A second object in the batch that
                        // maps to the same store filename therefore fails here and is marked not
                        // backed up, without reaching the CLI.
                        File.Move(stageObject.StageFilename, backupFilename);
                        // Keyed by the moved path, because the CLI reports failures by filename.
                        storageObjectsDictionary.Add(backupFilename, resultObject);
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorWithSource(e, "Can't backup file '{file}': moving file", resultObject.TempGuid);
                        resultObject.BackedUp = false;
                    }
                }

                try
                {
                    var filenames = storageObjectsDictionary.Keys.ToList();
                    if (filenames.Count > 0)
                    {
                        // Only files that were moved are sent. If none were moved, the CLI is not
                        // called and the results keep their initial BackedUp values.
                        backupResult = await _cliWrapper.BatchBackupAsync(filenames, autoMigrate: false, _disposeCancellationTokenSource.Token);

                        foreach (var filename in storageObjectsDictionary.Keys)
                        {
                            var storageObject = storageObjectsDictionary[filename];
                            storageObject.SessionId = backupResult.SessionId;
                            storageObject.MountPoint = backupResult.MountPoint;
                        }

                        DetermineBackupResult();
                    }
                }
                catch (MicroFocusCliWrapperCriticalException e)
                {
                    _logger.ErrorWithSource(e, "throws critical exception");

                    DetermineBackupResult(e);
                }
                catch (MicroFocusCliWrapperException e)
                {
                    _logger.ErrorWithSource(e, "throws exception");

                    DetermineBackupResult();
                }
            }
            catch (Exception e)
            {
                _logger.ErrorWithSource(e, "throws exception");

                foreach (var storageObject in result)
                {
                    storageObject.BackedUp = false;
                }

                // Covers objects the loop never reached before the failure, so their callers also
                // get an answer instead of polling until cancellation.
                foreach (var stageObject in stageObjects.Where(s => result.All(r => r.TempGuid != s.TempGuid)).ToList())
                {
                    result.Add(new MicrofocusStorageObject(new StorageObject(false, stageObject.TempGuid, stageObject.Guid, stageObject.VersionGuid, stageObject.Size)));
                }
            }
            finally
            {
                foreach (var tempPath in batchPaths)
                {
                    try
                    {
                        Directory.Delete(tempPath, true);
                    }
                    catch (Exception e)
                    {
                        _logger.WarningWithSource(e, $"cleaning temporary directory: '{tempPath}'");
                    }
                }
            }

            return result;

            // With no CLI result, for example when the call threw, every moved file is failed and
            // tagged with the critical exception, if any. Otherwise only the files the CLI lists
            // as not backed up are failed. A listed name must match a moved path exactly, or the
            // KeyNotFoundException reaches the outer catch and the whole batch is failed.
            void DetermineBackupResult(Exception? criticalException = null)
            {
                if (backupResult == null)
                {
                    foreach (var storageObject in storageObjectsDictionary.Values)
                    {
                        storageObject.BackedUp = false;
                        storageObject.CriticalException = criticalException;
                    }

                    return;
                }

                if (backupResult.NotBackedFiles.Count > 0)
                {
                    foreach (var failedFile in backupResult.NotBackedFiles)
                    {
                        var storageObject = storageObjectsDictionary[failedFile.Filename];
                        _logger.ErrorWithSource("Can't backup file '{file}': {reason}", storageObject.TempGuid, failedFile.Reason);
                        storageObject.BackedUp = false;
                    }
                }
            }
        }

        private async Task<List<RestoreObject>> RunRestoreAsync(
            string sessionId,
            string mountPoint,
            string batchId,
            List<RestoreObject> restoreObjects)
        {
            try
            {
                foreach (var restoreObject in restoreObjects)
                {
                    var tempPath = Path.Combine(restoreObject.StagePath, "Microfocus", batchId);
                    _restoreSessionPaths.Add(tempPath);
                    if (!Directory.Exists(tempPath))
                    {
                        Directory.CreateDirectory(tempPath);
                    }

                    restoreObject.RestoreFilename = Path.Combine(tempPath, Path.GetFileName(restoreObject.BackupPath));
                }

                var restoreFiles = restoreObjects.Select(s => new MicroFocusCliWrapper.RestoreFile(s.BackupPath, s.RestoreFilename!)).ToList();
                // A lookup keeps every request for a BackupPath, so two pending requests for the
                // same file in one batch are both resolved.
                var filesByPathDictionary = restoreObjects.ToLookup(kv => kv.BackupPath);

                var restoreResult = await _cliWrapper.RestoreFilesAsync(sessionId, mountPoint, restoreFiles, _disposeCancellationTokenSource.Token);

                // Everything is marked restored first, then only the files the CLI reports as
                // failed are reset.
                foreach (var restoreObject in restoreObjects)
                {
                    restoreObject.Restored = true;
                }

                foreach (var failedFile in restoreResult.NotRestoredFiles)
                {
                    foreach (var restoreObject in filesByPathDictionary[failedFile.Filename])
                    {
                        restoreObject.Restored = false;
                        restoreObject.Reason = failedFile.Reason;
                    }
                }

                return restoreObjects;
            }
            catch (MicroFocusCliWrapperCriticalException e)
            {
                _logger.ErrorWithSource(e, "throws exception");

                // Setting CriticalException makes WaitForFinishRestoreAsync throw
                // CriticalException for each request, instead of GetReadStreamAsync raising
                // InvalidOperationException.
                foreach (var restoreObject in restoreObjects)
                {
                    restoreObject.Restored = false;
                    restoreObject.CriticalException = e;
                }

                return restoreObjects;
            }
            catch (MicroFocusCliWrapperException e)
            {
                _logger.ErrorWithSource(e, "throws exception");

                foreach (var restoreObject in restoreObjects)
                {
                    restoreObject.Restored = false;
                }

                return restoreObjects;
            }
        }

        /// <summary>
        /// Takes at most _maxBatchItemsCount items from the head of the queue. With 4300 queued and
        /// a batch size of 1000, it takes 1000 and leaves 3300. It stops early if the queue empties
        /// meanwhile.
        /// </summary>
        private List<IStageObject> CollectBackupBatch()
        {
            var itemsToCollect = _objectsToBackup.Count;
            if (itemsToCollect > _maxBatchItemsCount)
            {
                itemsToCollect = _maxBatchItemsCount;
            }

            var result = new List<IStageObject>();
            for (int i = 0; i < itemsToCollect; i++)
            {
                if (!_objectsToBackup.TryDequeue(out var item))
                {
                    break;
                }

                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// The session's whole queue is removed under the lock. Its first _maxBatchItemsCount items
        /// form the batch and the rest go back into a queue for the session. With 1500 pending,
        /// 1000 are taken and 500 are put back. Requests that arrived in a new queue meanwhile stay
        /// ahead of the re-queued ones. A missing session throws, and the worker loop logs it.
        /// </summary>
        private List<RestoreObject> CollectRestoreBatch(string sessionId)
        {
            var restoreObjects = new List<RestoreObject>();
            var undergoingObjects = new List<RestoreObject>();

            ConcurrentQueue<RestoreObject>? objectsQueue;
            lock (_restoreQueueLock)
            {
                if (!_objectsToRestore.TryRemove(sessionId, out objectsQueue))
                {
                    throw new InvalidOperationException($"Can't find session: '{sessionId}' in collection");
                }
            }

            int i = 0;
            // The foreach walks a snapshot of the queue. Since the queue is out of the dictionary,
            // only this loop dequeues from it, so the dequeued items match the first snapshot
            // entries.
            foreach (var restoreObject in objectsQueue)
            {
                i++;
                if (i <= _maxBatchItemsCount)
                {
                    if (!objectsQueue.TryDequeue(out var item))
                    {
                        break;
                    }

                    restoreObjects.Add(item);
                }
                else
                {
                    undergoingObjects.Add(restoreObject);
                }
            }

            if (undergoingObjects.Count > 0)
            {
                var newBatch = _objectsToRestore.GetOrAdd(sessionId, new ConcurrentQueue<RestoreObject>());
                foreach (var restoreObject in undergoingObjects)
                {
                    newBatch.Enqueue(restoreObject);
                }
            }

            return restoreObjects;
        }

        /// <summary>
        /// True when a full batch is waiting, or when items are waiting and the last enqueue or
        /// timed batch was more than _intervalTime ago. With the defaults, 300 items waiting with
        /// no new arrivals go out after just over one minute.
        /// </summary>
        private bool ShouldCollectBackupObjects()
        {
            if (_objectsToBackup.Count >= _maxBatchItemsCount)
            {
                return true;
            }

            if (_objectsToBackup.Count > 0 && DateTime.Now - _lastStorageDateTime > _intervalTime)
            {
                _lastStorageDateTime = DateTime.Now;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the session with the most pending requests and takes the mount point from the
        /// first request in its queue for the whole batch. It returns nulls when no session is due
        /// yet.
        /// </summary>
        private (string? sessionId, string? mountPoint) GetRestorableSessionInformations()
        {
            var counts = _objectsToRestore.Select(s => new
            {
                s.Key,
                s.Value.First().MountPoint,
                s.Value.Count
            }).OrderByDescending(o => o.Count).FirstOrDefault();

            if (counts?.Count >= _maxBatchItemsCount)
            {
                return (counts.Key, counts.MountPoint);
            }

            if (counts?.Count > 0 && DateTime.Now - _lastRestoreDateTime > _intervalTime)
            {
                _lastRestoreDateTime = DateTime.Now;
                return (counts.Key, counts.MountPoint);
            }

            return (null, null);
        }

        /// <summary>
        /// One restore request. The constructor sets its identity and paths. RunRestoreAsync fills
        /// in RestoreFilename, Restored, Reason and CriticalException, and the waiting caller reads
        /// them after the worker publishes the request.
        /// </summary>
        internal record RestoreObject
        {
            public RestoreObject(string guid, string sessionId, string mountPoint, string backupPath, string stagePath)
            {
                SessionId = sessionId;
                MountPoint = mountPoint;
                Guid = guid;
                BackupPath = backupPath;
                StagePath = stagePath;
            }

            public string SessionId { get; }
            public string MountPoint { get; }
            public string Guid { get; }
            public string BackupPath { get; }
            public bool Restored { get; set; }
            public string? Reason { get; set; }
            public string? RestoreFilename { get; set; }
            public string StagePath { get; }
            public Exception? CriticalException { get; set; }
        }
    }
}
