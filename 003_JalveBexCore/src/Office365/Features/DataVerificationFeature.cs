/*
 * Checks stored file versions against their recorded QuickXorHash and tries to repair mismatches
 * from OneDrive. Not-yet-verified versions are gathered by walking the container tree. Each one
 * then passes through three stages: hash comparison, classification as OK, corrupted or needing a
 * fix, and a fresh download that stores a new version. Stages talk to each other through the tuple
 * they return and the record's mutable Exception, which makes later stages pass a record through
 * untouched. Records that fail are run through all stages again up to the configured retry count.
 * Shared counters feed the task's final state message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Services;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Features
{
    public class DataVerificationFeature
    {
        /// <summary>
        /// The four counters below are shared by every stage and every retry pass; they are changed
        /// only with Interlocked and read once in ExecuteTaskAsync's finally block.
        /// </summary>
        private readonly Configuration _configuration;
        private readonly ILogger _logger;
        private readonly ILogger _summaryLogger;
        private readonly IPublicSelridorRestService _selridorRestService;
        private readonly IStageProvider _stageProvider;
        private readonly IStorageProvider _storageProvider;
        private readonly IDriveItemProvider _driveItemProvider;
        private readonly ErrorHandler _errorHandler;
        private int _totalItemsCount;
        private int _correctItemsCount;
        private int _corruptedItemsCount;
        private int _fixedItemsCount;

        public DataVerificationFeature(Configuration configuration, ILogger logger, IPublicSelridorRestService selridorRestService, IStageProvider stageProvider,
            IStorageProvider storageProvider, IDriveItemProvider driveItemProvider, ErrorHandler errorHandler)
        {
            _configuration = configuration;
            _logger = logger;
            // Per-file result lines go to this context logger, while progress and errors go to the
            // plain logger.
            _summaryLogger = _logger.ForContext<DataVerificationFeature>();
            _selridorRestService = selridorRestService;
            _stageProvider = stageProvider;
            _storageProvider = storageProvider;
            _driveItemProvider = driveItemProvider;
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// Runs one verification pass plus up to Retries retry passes, and always writes totals and
        /// state to the task, even when an exception such as out-of-space or cancellation escapes.
        /// </summary>
        public async Task ExecuteTaskAsync(DataVerificationTaskDetails task, string userId, string userEmail)
        {
            try
            {
                var i = 0;
                // On the first pass this is true only when Retries is 0, so failures are logged as
                // final errors right away only when no retry will follow.
                var lastRun = i == _configuration.Retries;

                // Only records still carrying an Exception after logging are kept for retry;
                // records that end as OK, CORRUPTED or FIXED drop out here.
                var failedObjects = await GetAllProtectedObjectVersionsAsync(task.DataVerificationSettings.FeatureContainerGuid)
                    .SelectAwaitWithCancellation(CompareHashesAsync)
                    .SelectAwait(ProcessObjectsAsync)
                    .SelectAwaitWithCancellation((s, c) => DownloadAsync(userId, s, c))
                    .Select(s => LogInformation(s, lastRun, userEmail)).Where(w => w.Exception != null)
                    .ToListAsync(task.CancellationSource.Token);

                // The pre-increment makes the first retry pass number 1. With Retries = 2, passes
                // 1 and 2 run, and only pass 2 is the last run.
                while (++i <= _configuration.Retries && failedObjects.Any())
                {
                    lastRun = i == _configuration.Retries;

                    _logger.Information($"Processing failed objects #{i}");

                    // Failed records are sent through the whole pipeline again, starting with the
                    // hash check, with their Exception property cleared first. Downstream stages
                    // skip any record whose Exception is set again during this pass.
                    failedObjects.ForEach(f => f.Exception = null);
                    failedObjects = await failedObjects.ToAsyncEnumerable()
                        .SelectAwaitWithCancellation(CompareHashesAsync)
                        .SelectAwait(ProcessObjectsAsync)
                        .SelectAwaitWithCancellation((s, c) => DownloadAsync(userId, s, c))
                        .Select(s => LogInformation(s, lastRun, userEmail)).Where(w => w.Exception != null)
                        .ToListAsync(task.CancellationSource.Token);
                }
            }
            finally
            {
                // Anything not counted as correct, fixed or corrupted counts as failed. For
                // example, total 10, correct 6, fixed 1, corrupted 2 gives failed 1. This also
                // covers records that left the pipeline without an exception, such as an invalid
                // metadata response.
                var failedObjectsCount = _totalItemsCount - _correctItemsCount - _fixedItemsCount - _corruptedItemsCount;

                task.State.Message = $"Total: {_totalItemsCount}, Correct: {_correctItemsCount}, Fixed: {_fixedItemsCount}, Corrupted: {_corruptedItemsCount}, Failed: {failedObjectsCount}";
                task.State.ErrorCodes = _errorHandler.GetReturnCodeCounts();
                // Done requires every counted version to have matched its hash; any fixed,
                // corrupted or failed version makes the state Error.
                task.State.StateType = _totalItemsCount == _correctItemsCount ? TaskStateType.Done : TaskStateType.Error;
            }
        }

        /// <summary>
        /// Writes one summary line per record and a status log entry, then returns the record
        /// unchanged so the caller can filter on Exception. A record with an exception logs as "in
        /// queue" while retries remain and as "failed" on the last run.
        /// </summary>
        private PipelineRecord LogInformation((PipelineRecord, VerificationStatus) pipelineItem, bool lastRun,
            string userEmail)
        {
            // The summary status is the name of the VerificationStatus from DownloadAsync, or
            // FAILED when the record carries an exception.
            var status = pipelineItem.Item1.Exception == null
                ? pipelineItem.Item2.ToString()
                : "FAILED";

            _summaryLogger.Information("\t{operation}\t{account}\t{type}\t'{object}'\t{status}",
                DataVerificationTaskMetadata.FeatureName.ToString(), userEmail, "OneDrive",
                Path.Combine(pipelineItem.Item1.ProtectedObject.Directory,
                    pipelineItem.Item1.ProtectedObject.Name), status);

            if (pipelineItem.Item1.Exception == null)
            {
                _logger.Information("{@itemType} '{@itemId}', status 'completed'", FileType.FILE,
                    pipelineItem.Item1.ProtectedObjectVersion.Guid);

                return pipelineItem.Item1;
            }


            if (!lastRun)
            {
                _logger.Warning("{@itemType} '{@itemId}', status 'in queue'", FileType.FILE,
                    pipelineItem.Item1.ProtectedObjectVersion.Guid);

                return pipelineItem.Item1;
            }

            _logger.Error("{@itemType} '{@itemId}', status 'failed'", FileType.FILE,
                pipelineItem.Item1.ProtectedObjectVersion.Guid);

            return pipelineItem.Item1;
        }


        /// <summary>
        /// Re-downloads a version whose hash did not match and which is the object's latest
        /// version, storing the download as a new version. Records that already carry an exception,
        /// or whose flag is false, pass through with the status from ProcessObjectsAsync.
        /// </summary>
        private async ValueTask<(PipelineRecord, VerificationStatus)> DownloadAsync(string userId, (PipelineRecord, bool, VerificationStatus) pipelineItem, CancellationToken cancellationToken)
        {
            DriveItem driveItem = null;
            FileMetadataResponse metadataResponse = null;
            // The new version GUID is generated up front so the upload and both confirmation
            // requests refer to the same version.
            var newVersionGuid = Guid.NewGuid().ToString();

            try
            {
                if (pipelineItem.Item1.Exception != null)
                {
                    return (pipelineItem.Item1, pipelineItem.Item3);
                }

                if(!pipelineItem.Item2)
                {
                    return (pipelineItem.Item1, pipelineItem.Item3);
                }

                driveItem = await GetObjectFromGraphAsync(userId, pipelineItem.Item1.ProtectedObject.ExternalSourceId);

                // GetObjectFromGraphAsync returns null only for itemNotFound, so a source file
                // that no longer exists cannot be repaired and is marked corrupted.
                if (driveItem == null)
                {
                    await _selridorRestService.SetVerificationStatusAsync(pipelineItem.Item1.ProtectedObjectVersion.Guid, VerificationStatus.CORRUPTED);
                    Interlocked.Increment(ref _corruptedItemsCount);

                    return (pipelineItem.Item1, VerificationStatus.CORRUPTED);
                }

                var fileMetadataRequest =
                    OneDriveBackupFeature.CreateMeatadataRequest(driveItem, pipelineItem.Item1.ProtectedObject.Parent.Guid, null);

                metadataResponse = await _selridorRestService.SendMetadataFileAsync(fileMetadataRequest, cancellationToken);

                // This return leaves Exception unset, so the record is not retried and keeps the
                // NOT_VERIFIED status it arrived with.
                if (!metadataResponse.IsValid)
                {
                    _logger.ErrorWithSource("Metadata response is not valid '{id}'", nameof(DataVerificationFeature), nameof(DownloadAsync), pipelineItem.Item1.ProtectedObjectVersion.Guid);
                    return (pipelineItem.Item1, pipelineItem.Item3);
                }

                try
                {
                    try
                    {
                        // Zero-length files skip the content request and stage an empty stream.
                        await using var stream = driveItem.Size.Value > 0
                            ? _driveItemProvider.GetContentStream(null, driveItem, cancellationToken)
                            : Stream.Null;

                        await _stageProvider.SaveAsync(stream, metadataResponse, driveItem.File.Hashes?.QuickXorHash,
                            cancellationToken);

                        await _storageProvider.UploadAsync(metadataResponse.TempGuid, pipelineItem.Item1.ProtectedObject.Guid,
                            newVersionGuid, cancellationToken);

                        // Confirms the staged and uploaded content as a new version of the
                        // existing object, not a new file.
                        var request = new ConfirmationSaveFileRequest
                        {
                            IsSuccess = true,
                            ProtectedObjectTempGuid = metadataResponse.TempGuid,
                            ProtectedObjectGuid = pipelineItem.Item1.ProtectedObject.Guid,
                            ProtectedObjectVersionGuid = newVersionGuid,
                            IsNewFile = false,
                            FileSize = driveItem.Size.GetValueOrDefault()
                        };

                        await _selridorRestService.SendConfirmationSavedFileToFileSystemAsync(request, cancellationToken);
                        await _selridorRestService.SetVerificationStatusAsync(pipelineItem.Item1.ProtectedObjectVersion.Guid, VerificationStatus.CORRUPTED);

                        pipelineItem.Item3 = VerificationStatus.FIXED;
                        Interlocked.Increment(ref _fixedItemsCount);
                    }
                    catch (JalveBex.Core.Infrastructure.Exceptions.SelridorTaskCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        var request = new ConfirmationSaveFileRequest
                        {
                            IsSuccess = false,
                            ProtectedObjectTempGuid = metadataResponse.TempGuid,
                            ProtectedObjectGuid = pipelineItem.Item1.ProtectedObject.Guid,
                            ProtectedObjectVersionGuid = newVersionGuid,
                            IsNewFile = false,
                            FileSize = driveItem.Size.GetValueOrDefault()
                        };

                        await _selridorRestService.SendConfirmationSavedFileToFileSystemAsync(request, cancellationToken);

                        throw;
                    }
                   
                }
                finally
                {
                    // This finally is reached only after a valid metadata response, so TempGuid is
                    // set; the staged temp file is removed whether the save succeeded or failed.
                    _stageProvider.RemoveFileIfExists(metadataResponse.TempGuid);
                }
            }
            catch (DeviceOutOfSpaceException)
            {
                throw;
            }
            catch(InvalidFileSizeException fileSizeException)
            {
                pipelineItem.Item1.Exception = fileSizeException;

                _logger.Error(@"Files size don't match. File details: Name={dataDriveItemName}, TempGuid={dataMetadataResponseTempFileName}, Id={dataDriveItemId}",
                    driveItem.Name, metadataResponse.TempGuid, driveItem.Id );

                _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, fileSizeException);
            }
            catch (Office365.Infrastructure.Exceptions.HashMismatchException hashMismatchException)
            {
                pipelineItem.Item1.Exception = hashMismatchException;

                _logger.Error(hashMismatchException, "Hash mismatch for file: {Id}",
                    driveItem.Id);
                
                _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, hashMismatchException);
            }
            catch (JalveBex.Core.Infrastructure.Exceptions.SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                pipelineItem.Item1.Exception = e;

                _logger.ErrorWithSource(e, "Can't download object '{id}'", nameof(DataVerificationFeature), nameof(DownloadAsync), pipelineItem.Item1.ProtectedObjectVersion.Guid);
                
                _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, e);
            }

            return (pipelineItem.Item1, pipelineItem.Item3);
        }

        /// <summary>
        /// Classifies a hash result. A match is marked OK. A mismatch on an older version is marked
        /// CORRUPTED, since only the latest version can be refreshed from the source. A mismatch on
        /// the latest version returns true so that DownloadAsync will repair it.
        /// </summary>
        private async ValueTask<(PipelineRecord, bool, VerificationStatus)> ProcessObjectsAsync((PipelineRecord, bool) pipelineItem)
        {
            try
            {
                if (pipelineItem.Item1.Exception != null)
                {
                    // Records that already failed in the hash stage pass through without touching
                    // the status or the counters.
                    return (pipelineItem.Item1, false, VerificationStatus.NOT_VERIFIED);
                }

                if (!pipelineItem.Item2)
                {
                    await _selridorRestService.SetVerificationStatusAsync(pipelineItem.Item1.ProtectedObjectVersion.Guid, VerificationStatus.OK);
                    Interlocked.Increment(ref _correctItemsCount);

                    return (pipelineItem.Item1, false, VerificationStatus.OK);
                }

                // Refetching from the source can only reproduce the current content, so a
                // mismatching version that is not the object's last version is marked corrupted
                // without a download.
                if(pipelineItem.Item1.ProtectedObject.LastVersionGuid != pipelineItem.Item1.ProtectedObjectVersion.Guid)
                {
                    await _selridorRestService.SetVerificationStatusAsync(pipelineItem.Item1.ProtectedObjectVersion.Guid, VerificationStatus.CORRUPTED);
                    Interlocked.Increment(ref _corruptedItemsCount);

                    return (pipelineItem.Item1, false, VerificationStatus.CORRUPTED);
                }

                return (pipelineItem.Item1, true, VerificationStatus.NOT_VERIFIED);
            }
            catch (JalveBex.Core.Infrastructure.Exceptions.SelridorTaskCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // The method name logged here is ExecuteTaskAsync, not this method's own name.
                _logger.ErrorWithSource(exception, "Can't process object '{id}'", nameof(DataVerificationFeature), "ExecuteTaskAsync", pipelineItem.Item1.ProtectedObjectVersion.Guid);

                _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, exception);

                pipelineItem.Item1.Exception = exception;

                return (pipelineItem.Item1, false, VerificationStatus.NOT_VERIFIED);
            }
        }

        /// <summary>
        /// Turns a Graph itemNotFound error into null; any other ServiceException or failure
        /// propagates to DownloadAsync's general catch.
        /// </summary>
        private async Task<DriveItem> GetObjectFromGraphAsync(string userId, string id)
        {
            try
            {
                return await _driveItemProvider.GetEntityAsync(userId, id);
            }
            catch (ServiceException e) when (e.IsMatch("itemNotFound"))
            {
                return null;
            }
        }

        /// <summary>
        /// Streams the stored version into a write-only checksum stream and compares the resulting
        /// QuickXorHash with the recorded one. The returned flag is true when the hashes differ.
        /// </summary>
        private async ValueTask<(PipelineRecord, bool)> CompareHashesAsync(PipelineRecord pipelineItem, CancellationToken cancellationToken)
        {
            try
            {
                await using var versionStream = await _storageProvider.GetReadStreamAsync(
                    new GuidStreamParameters(pipelineItem.ProtectedObject.Guid,
                        pipelineItem.ProtectedObjectVersion.Guid), cancellationToken);

                await using var hashStream = new JalveBex.Core.Infrastructure.Encryption.NullChecksumWriteStream();

                await versionStream.CopyToAsync(hashStream, cancellationToken);

                var result = pipelineItem.ProtectedObjectVersion.QuickXorHash != hashStream.QuickXorHash;

                return (pipelineItem, result);
            }
            catch (Exception exception)
            {
                _logger.ErrorWithSource(exception, "Can't compare hashes '{id}'", nameof(DataVerificationFeature), nameof(CompareHashesAsync), pipelineItem.ProtectedObjectVersion.Guid);

                _errorHandler.SetError(pipelineItem.ProtectedObjectVersion.Guid, exception);
                pipelineItem.Exception = exception;

                return (pipelineItem, false);
            }

        }

        /// <summary>
        /// Walks the container tree depth-first, recursing into directories, and yields one record
        /// per NOT_VERIFIED version of each file. The total counter is raised at the moment each
        /// record is yielded.
        /// </summary>
        private async IAsyncEnumerable<PipelineRecord> GetAllProtectedObjectVersionsAsync(string containerId)
        {
            await foreach (var response in _selridorRestService.GetProtectedObjectsChildrenWithVersionAsync(containerId, 100))
            {
                if (response.Type == FileType.DIRECTORY)
                {
                    await foreach (var internalResponse in GetAllProtectedObjectVersionsAsync(response.Guid))
                        yield return internalResponse;
                    continue;
                }

                // Versions already verified are skipped, so a second run over the same container
                // only revisits versions whose status was left as NOT_VERIFIED.
                foreach (var protectedObjectVersion in response.Versions.Where(protectedObjectVersion => protectedObjectVersion.VerificationStatus == VerificationStatus.NOT_VERIFIED))
                 {
                    Interlocked.Increment(ref _totalItemsCount);

                    yield return new PipelineRecord(response, protectedObjectVersion);
                 }
            }
        }

        /// <summary>
        /// Carries one file version through the stages. Exception is the only mutable member; it
        /// acts as the failure flag that later stages check and that the retry loop clears.
        /// </summary>
        private sealed class PipelineRecord
        {
            public ProtectedObjectDetailsWithVersions ProtectedObject { get; }
            public ProtectedObjectVersionDetails ProtectedObjectVersion { get; }

            public Exception Exception { get; set; }

            public PipelineRecord(ProtectedObjectDetailsWithVersions protectedObject,
                ProtectedObjectVersionDetails protectedObjectVersion)
            {
                ProtectedObject = protectedObject;
                ProtectedObjectVersion = protectedObjectVersion;
            }
        }
    }
}
