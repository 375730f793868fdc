/*
 * Batches restore requests and finish notifications for protected objects into grouped
 * cloud-service calls, all driven by one background loop that the constructor starts. A
 * WaitForObject caller enqueues an entry that carries its own semaphore and blocks on it. The loop
 * dequeues up to 100 entries, submits their version GUIDs as one restore job, waits for each job
 * to end, and then releases every waiter in that job. FinishWithStream queues version GUIDs, and
 * the loop later reports them in batches. Callers and the loop touch both queues at the same time,
 * so both are locked; only the loop touches the job map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Services.Api;
using Serilog;


namespace JalveBex.Core.Office365.Providers.StageProviders
{
    internal class BatchObjectStreamProvider : IAsyncDisposable
    {
        /// <summary>
        /// Most entries sent per cloud call; reaching this count also sends a batch without waiting
        /// for the time trigger.
        /// </summary>
        public const int BufferSize = 100;
        /// <summary>
        /// Quiet period, in seconds, after which a partial batch is sent.
        /// </summary>
        private const int CollectTimeSec = 5;
        private const int WorkerWaitSec = 1;

        private readonly ILogger _logger;
        private readonly Queue<BatchObject> _objectsToRestore = new();
        /// <summary>
        /// Maps a server job id to the waiters whose objects that job restores.
        /// </summary>
        private readonly Dictionary<string, List<BatchObject>> _serverAsyncTasks = new();
        private readonly Queue<string> _finishedObjects = new();
        private readonly ICloudRestService _cloudService;
        private readonly CancellationTokenSource _workerCancellationToken = new();
        private readonly Task _worker;

        /// <summary>
        /// WaitForObject resets this on every enqueue, so a partial restore batch goes out only
        /// once no new object has arrived for CollectTimeSec.
        /// </summary>
        private DateTime _lastInsertedObjectToRestoreTime = DateTime.Now;
        /// <summary>
        /// FinishWithStream does not update this. It is set at construction and after each
        /// time-triggered flush, so partial finish batches go out at most about every
        /// CollectTimeSec.
        /// </summary>
        private DateTime _lastInsertedFinishedObjectTime = DateTime.Now;

        public BatchObjectStreamProvider(ILogger logger, ICloudRestService cloudService)
        {
            _logger = logger;
            _cloudService = cloudService;
            // Starts the loop at once; it runs until DisposeAsync cancels the token.
            _worker = Worker(_workerCancellationToken.Token);
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling ends the loop's delay early and the swallowed TaskCanceledException lets
            // the while condition stop the loop; awaiting _worker then waits for any cloud call
            // still in flight.
            await _workerCancellationToken.CancelAsync();
            await _worker;
        }

        public async Task WaitForObject(GuidStreamParameters protectedObject, CancellationToken cancellationToken)
        {
            // Starts at zero, so the wait below blocks until the worker releases it when the
            // object's job ends or its submission fails.
            using var semaphore = new SemaphoreSlim(0);
            BatchObject batchObject;
            lock (_objectsToRestore)
            {
                batchObject = new BatchObject(protectedObject.Guid, protectedObject.VersionGuid, semaphore);
                _objectsToRestore.Enqueue(batchObject);
                _lastInsertedObjectToRestoreTime = DateTime.Now;
            }

            // Waiting for completion
            await semaphore.WaitAsync(cancellationToken);

            // The worker sets Exception before releasing, so a failed submission surfaces here as
            // RestoreProtectedObjectException; a cancelled wait throws before reaching this point.
            if (batchObject.Exception != null)
                throw batchObject.Exception;
        }

        public void FinishWithStream(string versionGuid)
        {
            lock (_finishedObjects) _finishedObjects.Enqueue(versionGuid);
        }

        private async Task Worker(CancellationToken cancellationToken)
        {
            try
            {
                // Each pass submits a batch if one is due, waits on outstanding jobs, reports
                // finished objects, and then pauses about a second.
                while (!cancellationToken.IsCancellationRequested)
                {
                    await ScheduleServerGetObjectsAsync(cancellationToken);
                    await CheckServerAsyncTasksFinishAsync(cancellationToken);
                    await ConfirmServerFinishedObjectsAsync(cancellationToken);
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(WorkerWaitSec), cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception that reaches here, such as a rethrown submission failure, is
                // logged and ends the loop.
                _logger.ErrorWithSource(e, "throws an exception", nameof(BatchObjectStreamProvider), nameof(Worker));
            }
        }

        private async Task CheckServerAsyncTasksFinishAsync(CancellationToken cancellationToken)
        {
            var finishedTasks = new List<string>();
            // Jobs are awaited one after another, so a slow job delays the jobs behind it and the
            // rest of the pass.
            foreach (var serverAsyncTask in _serverAsyncTasks.Keys)
            {
                bool taskResult = await _cloudService.WaitForFinishTaskAsync(serverAsyncTask, cancellationToken);
                if (!taskResult)
                    _logger.ErrorWithSource("Server fail async task with Id = '{jobId}'", nameof(BatchObjectStreamProvider), nameof(CheckServerAsyncTasksFinishAsync), serverAsyncTask);

                // Waiters are released whether or not the job succeeded; a false result is only
                // logged.
                finishedTasks.Add(serverAsyncTask);

                foreach (var batchObject in _serverAsyncTasks[serverAsyncTask])
                    batchObject.Semaphore.Release();
            }

            // Removal waits until after the loop because changing the dictionary while enumerating
            // its keys throws InvalidOperationException.
            foreach (var finishedTask in finishedTasks)
            {
                _serverAsyncTasks.Remove(finishedTask);
            }
        }

        private async Task ScheduleServerGetObjectsAsync(CancellationToken cancellationToken)
        {
            var objectsToRestore = CollectObjectsToRestore();
            if (objectsToRestore != null)
            {
                var versionGuids = objectsToRestore.Select(s => s.VersionGuid).ToList();
                string jobId;
                try
                {
                    jobId = await _cloudService.RestoreProtectedObjectAsync(versionGuids, cancellationToken);
                }
                catch (Exception e)
                {
                    // Every waiter in the failed batch gets the error and is woken before the
                    // exception leaves the loop.
                    foreach (var objectToRestore in objectsToRestore)
                    {
                        objectToRestore.Exception = new RestoreProtectedObjectException(e);
                        objectToRestore.Semaphore.Release();
                    }
                    throw;
                }

                if (jobId == null)
                    throw new InvalidAsynchronousStateException("Server doesn't return async task guid for restore");
                _serverAsyncTasks.Add(jobId, objectsToRestore);
            }
        }

        private List<BatchObject> CollectObjectsToRestore()
        {
            lock (_objectsToRestore)
            {
                // Sends only when at least BufferSize entries are waiting or the quiet period has
                // passed; an empty queue never sends.
                if (_objectsToRestore.Count == 0 || (_objectsToRestore.Count < BufferSize && !TimeTrigger()))
                    return null;


                var resultList = new List<BatchObject>();


                // Example: with 250 queued, 100 are taken now and 150 remain, which meet the size
                // rule again on the next pass.
                int maxSize = _objectsToRestore.Count > BufferSize ? BufferSize : _objectsToRestore.Count;

                for (int i = 0; i < maxSize; i++)
                {
                    if (_objectsToRestore.TryDequeue(out var queueObject))
                        resultList.Add(queueObject);
                }

                return resultList;
            }

            // Shadows the class-level TimeTrigger, which tracks finish notifications instead.
            bool TimeTrigger()
            {
                if (DateTime.Now - _lastInsertedObjectToRestoreTime < TimeSpan.FromSeconds(CollectTimeSec)) return false;
                _lastInsertedObjectToRestoreTime = DateTime.Now;
                return true;
            }
        }

        private async Task ConfirmServerFinishedObjectsAsync(CancellationToken cancellationToken)
        {
            var finishedObjects = new List<string>();
            lock (_finishedObjects)
            {
                // Example: with 3 finished GUIDs queued, nothing is sent until CollectTimeSec has
                // passed since construction or the last time-triggered flush.
                if (_finishedObjects.Count == 0 ||
                    (_finishedObjects.Count < BufferSize && !TimeTrigger())) return;

                int maxSize = _finishedObjects.Count > BufferSize ? BufferSize : _finishedObjects.Count;

                for (int i = 0; i < maxSize; i++)
                {
                    if (_finishedObjects.TryDequeue(out var queueObject))
                        finishedObjects.Add(queueObject);
                }
            }

            // Runs outside the lock, so FinishWithStream callers are not blocked during the
            // network call.
            await _cloudService.RestoreFinishedAsync(finishedObjects, cancellationToken);
        }

        private bool TimeTrigger()
        {
            if (DateTime.Now - _lastInsertedFinishedObjectTime < TimeSpan.FromSeconds(CollectTimeSec)) return false;
            _lastInsertedFinishedObjectTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// One waiter's request; WaitForObject owns the semaphore and disposes it.
        /// </summary>
        private record BatchObject(string Guid, string VersionGuid, SemaphoreSlim Semaphore)
        {
            public Exception Exception { get; set; }
        }
    }
}
