/*
 * Verifies stored file versions of a container and repairs the ones that can be repaired. Every
 * version still marked Unknown is streamed through a chain of stages. The first recomputes the
 * QuickXorHash of its staged copy. The next either records OK or Corrupted, or flags the version
 * for repair. The last fetches flagged files from OneDrive again and stores them as a new
 * backed-up version. Stages pass a PipelineRecord along, and its Exception property marks
 * failures. Failed records go through the same chain again up to Configuration.Retries times.
 * Shared counters collected across all passes become the task's VerificationSummary.
 */
using System.Runtime.CompilerServices;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Reports;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.Features.OneDrive;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Encryption;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Infrastructure.Extension;
using Serilog;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Infrastructure.Handlers;

namespace JalveBex.Core.Office365.Features.DataVerification;

/// <summary>
/// Holds per-run counters, so each instance is meant for a single ExecuteTaskAsync call. A second
/// call would add to the first call's totals.
/// </summary>
public class DataVerificationFeature(Configuration configuration, ILogger logger, IPublicCloudRestService cloudRestService, IStageProvider stageProvider, IDriveItemProvider driveItemProvider, ErrorHandler errorHandler)
{
    private readonly Configuration _configuration = configuration;
    private readonly ILogger _logger = logger;
    /// <summary>
    /// A logger tagged with this type as source context, used only for the tab-separated per-object
    /// summary lines written by LogInformation.
    /// </summary>
    private readonly ILogger _summaryLogger = logger.ForContext<DataVerificationFeature>();
    private readonly IPublicCloudRestService _cloudRestService = cloudRestService;
    private readonly IStageProvider _stageProvider = stageProvider;
    private readonly IDriveItemProvider _driveItemProvider = driveItemProvider;
    private readonly ErrorHandler _errorHandler = errorHandler;

    /// <summary>
    /// Pipeline stages update these counters with Interlocked. Any version not counted as correct,
    /// corrupted or fixed is reported as Failed.
    /// </summary>
    private int _totalItemsCount;
    private int _correctItemsCount;
    private int _corruptedItemsCount;
    private int _fixedItemsCount;

    /// <summary>
    /// Runs one full pass, then retries the records that came back with an Exception. The summary
    /// and the final state are written in finally, so they are set even when cancellation or an
    /// interrupting exception ends the run early.
    /// </summary>
    internal async Task ExecuteTaskAsync(IDataVerificationCloudTask task, string userId, string userEmail)
    {
        ArgumentNullException.ThrowIfNull(task.StagePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(task.FeatureContainerGuid);

        try
        {
            var retryNr = 0;
            // For example, with Retries = 2 the first pass runs with lastRun false, retry 1 with
            // false and retry 2 with true. With Retries = 0 the first pass is already the last,
            // and the loop never runs.
            var lastRun = retryNr == _configuration.Retries;

            // ToListAsync runs the whole stream to completion before any retry starts. Only
            // records whose Exception is set are kept, so successes and terminal outcomes drop out
            // here.
            var objectsToProcess = await GetAllProtectedObjectVersionsAsync(task.FeatureContainerGuid, task.StagePath, task.CancellationSource.Token)
                .SelectAwaitWithCancellation(async (pipelineItem, c) => await CompareHashesAsync(pipelineItem, c))
                .SelectAwait(s => ProcessObjectsAsync(s, task.CancellationSource.Token))
                .SelectAwaitWithCancellation(async (s, c) => await DownloadAsync(userId, s, c))
                .Select((s) => LogInformation(s, lastRun, userEmail))
                .Where(w => w.Exception != null)
                .ToListAsync(task.CancellationSource.Token);

            // The lambdas capture lastRun as a variable, so updating it before each retry changes
            // how LogInformation logs failures in that pass.
            while (++retryNr <= _configuration.Retries && objectsToProcess.Any())
            {
                lastRun = retryNr == _configuration.Retries;
                _logger.Information("Processing failed objects #{RetryNr}", retryNr);

                objectsToProcess = await objectsToProcess
                    .ToAsyncEnumerable()
                    .SelectAwaitWithCancellation(async (pipelineItem, c) => await CompareHashesAsync(pipelineItem, c))
                    .SelectAwait(s => ProcessObjectsAsync(s, task.CancellationSource.Token))
                    .SelectAwaitWithCancellation(async (s, c) => await DownloadAsync(userId, s, c))
                    .Select((s) => LogInformation(s, lastRun, userEmail))
                    .Where(w => w.Exception != null)
                    .ToListAsync(task.CancellationSource.Token);
            }

        }
        finally
        {
            // Failed is derived from the total. With 10 total, 6 correct, 1 fixed and 2 corrupted,
            // 1 version counts as failed. This includes versions that never got an outcome, such
            // as an invalid metadata response.
            var failedCount = _totalItemsCount - _correctItemsCount - _fixedItemsCount - _corruptedItemsCount;
            task.State.TaskSummary = new VerificationSummary()
            {
                Correct = _correctItemsCount,
                Corrupted = _corruptedItemsCount,
                Failed = failedCount,
                Fixed = _fixedItemsCount,
                TotalObjects = _totalItemsCount
            };
            // Only an all-correct run, including a run with no versions at all (0 == 0), is
            // Completed. Fixed or corrupted versions also give CompletedWithFailures.
            task.State.StateType = _totalItemsCount == _correctItemsCount
                ? TaskStateType.Completed
                : TaskStateType.CompletedWithFailures;
        }
    }

    /// <summary>
    /// Last stage of each pass. It writes one summary line per record and passes the record on
    /// unchanged. The status is the VerificationStatus name, or FAILED when an Exception is set.
    /// </summary>
    private PipelineRecord LogInformation((PipelineRecord, VerificationStatus) pipelineItem, bool lastRun, string userEmail)
    {
        var status = pipelineItem.Item1.Exception == null
            ? pipelineItem.Item2.ToString()
            : "FAILED";

        _summaryLogger.Information("\t{Operation}\t{Account}\t{Type}\t'{Object}'\t{Status}", DataVerificationTaskMetadata.FeatureName.ToString(), userEmail, "OneDrive", Path.Combine(pipelineItem.Item1.ProtectedObject.Guid, pipelineItem.Item1.ProtectedObject.Name ?? string.Empty), status);

        if (pipelineItem.Item1.Exception == null)
        {
            _logger.Debug("{@ItemType} '{@ItemId}', status 'completed'", ProtectedObjectType.File, pipelineItem.Item1.ProtectedObjectVersion.Guid);
            return pipelineItem.Item1;
        }

        // Failures that will be retried are logged as warnings. Only failures on the last run are
        // logged as errors.
        if (!lastRun)
        {
            _logger.Warning("{@ItemType} '{@ItemId}', status 'in queue'", ProtectedObjectType.File, pipelineItem.Item1.ProtectedObjectVersion.Guid);
            return pipelineItem.Item1;
        }

        _logger.Error("{@ItemType} '{@ItemId}', status 'failed'", ProtectedObjectType.File, pipelineItem.Item1.ProtectedObjectVersion.Guid);

        return pipelineItem.Item1;
    }

    // https://learn.microsoft.com/en-us/graph/api/driveitem-get-content?view=graph-rest-1.0&tabs=csharp
    private async ValueTask<(PipelineRecord, VerificationStatus)> DownloadAsync(string userId, (PipelineRecord, bool, VerificationStatus) pipelineItem, CancellationToken cancellationToken)
    {
        // Declared outside the try blocks so the catch handlers can include the item name and
        // version guid in their logs. They may still be null there.
        DriveItem? driveItem = null;
        FileMetadataResponse metadataResponse = null;
        try
        {
            // Records that already failed, or that ProcessObjectsAsync did not flag for repair,
            // pass through with the status decided earlier.
            if (pipelineItem.Item1.Exception != null)
            {
                return (pipelineItem.Item1, pipelineItem.Item3);
            }

            if (!pipelineItem.Item2)
            {
                return (pipelineItem.Item1, pipelineItem.Item3);
            }

            // CreateMetadataRequest needs the parent guid. A missing parent raises an exception,
            // and the general catch below records it as a download failure.
            ArgumentNullException.ThrowIfNull(pipelineItem.Item1.ProtectedObject.Parent, "pipelineItem.PipelineRecord.ProtectedObject.Parent");

            driveItem = await GetObjectFromGraphAsync(userId, pipelineItem.Item1.ProtectedObject.ExternalSourceId);

            // GetObjectFromGraphAsync returns null only when Graph reports itemNotFound. The
            // source file no longer exists, so the version cannot be repaired and is marked
            // Corrupted.
            if (driveItem == null)
            {
                await _cloudRestService.SetVerificationStatusAsync(pipelineItem.Item1.ProtectedObjectVersion.Guid, VerificationStatus.Corrupted, cancellationToken);
                Interlocked.Increment(ref _corruptedItemsCount);
                return (pipelineItem.Item1, VerificationStatus.Corrupted);
            }

            var metadataRequest =
                OneDriveBackupFeature.CreateMetadataRequest(driveItem,
                    pipelineItem.Item1.ProtectedObject.Parent.Guid);

            metadataResponse = await _cloudRestService.SendMetadataFileAsync(metadataRequest, cancellationToken);

            // An invalid response returns without setting Exception. The record is therefore not
            // retried and ends up counted as Failed.
            if (!metadataResponse.IsValid)
            {
                _logger.ErrorWithSource("Metadata response is not valid '{id}'", nameof(DataVerificationFeature), nameof(DownloadAsync), pipelineItem.Item1.ProtectedObjectVersion.Guid);
                return (pipelineItem.Item1, pipelineItem.Item3);
            }

            string stagePath = null;
            try
            {
                await _cloudRestService.WaitForStagingAsync(nameof(DataVerificationFeature), nameof(DownloadAsync), _configuration.RetryTime, cancellationToken);

                // A null or zero Size fails the comparison, so empty files are saved from
                // Stream.Null without requesting content from Graph.
                var stream = driveItem.Size > 0
                    ? await _driveItemProvider.GetContentStreamAsync(userId, driveItem, cancellationToken)
                    : Stream.Null;

                try
                {
                    await _stageProvider.SaveAsync(stream, metadataResponse, driveItem.File.Hashes?.QuickXorHash, cancellationToken);

                    // The stage filename is derived from the new version guid returned in the
                    // metadata response.
                    stagePath = _stageProvider.GetStageFilename(metadataResponse.ProtectedObjectGuid,
                        metadataResponse.ProtectedObjectVersionGuid);

                    var confirmationSaveFileRequest = new StageObject(pipelineItem.Item1.ProtectedObject.ExternalSourceId, true, pipelineItem.Item1.ProtectedObject.Guid,
                        metadataResponse.ProtectedObjectVersionGuid,
                        stagePath).ToConfirmationSaveFileRequest();

                    await _cloudRestService.SendConfirmationSavedFileToFileSystemAsync(confirmationSaveFileRequest,
                        cancellationToken);

                    await _cloudRestService.SetVerificationStatusAsync(
                        pipelineItem.Item1.ProtectedObjectVersion.Guid,
                        VerificationStatus.Corrupted,
                        cancellationToken);

                    // The tuple is a local copy, so this status reaches LogInformation only
                    // through the return at the end.
                    pipelineItem.Item3 = VerificationStatus.Fixed;

                    Interlocked.Increment(ref _fixedItemsCount);
                }
                finally
                {
                    await stream.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                // Cancellation and other interrupting errors are rethrown untouched. Any other
                // failure first sends a negative confirmation for the new version, then is
                // rethrown to the outer handlers below.
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }

                // Size.GetValueOrDefault reports 0 when Graph returned no size.
                var confirmationSaveFileRequest = new ConfirmationSaveFileRequest(false,
                    pipelineItem.Item1.ProtectedObject.Guid,
                    metadataResponse.ProtectedObjectVersionGuid, driveItem.Size.GetValueOrDefault());

                await _cloudRestService.SendConfirmationSavedFileToFileSystemAsync(confirmationSaveFileRequest,
                    cancellationToken);

                throw;
            }
            finally
            {
                // Runs after both success and failure, so the local staged copy does not outlive
                // this call.
                FilesystemStageProvider.RemoveFileIfExists(_logger, stagePath);
            }
        }
        catch (InvalidFileSizeException isfse)
        {
            // A size mismatch or hash mismatch is stored on the record. Its failure count then
            // depends on the retry loop. A hash mismatch is recorded without the interrupt check
            // used by the other handlers.
            if (TaskStateHandler.ShouldInterruptTask(isfse))
            {
                throw;
            }
            pipelineItem.Item1.Exception = isfse;
            _logger.Error("Files size don't match. File details: Name={DataDriveItemName}, TempGuid={DataMetadataResponseTempFileName}, Id={DataDriveItemId}", driveItem?.Name ?? "missing", metadataResponse?.ProtectedObjectVersionGuid ?? "missing", driveItem?.Id ?? "missing");
            _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, isfse);
        }
        catch (HashMismatchException hme)
        {
            pipelineItem.Item1.Exception = hme;
            _logger.Error(hme, "Hash mismatch for file: {Id}", driveItem?.Id ?? "missing");
            _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, hme);
        }
        catch (Exception ex)
        {
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
                throw;
            }

            pipelineItem.Item1.Exception = ex;
            _logger.ErrorWithSource(ex, "Can't download object '{id}'", nameof(DataVerificationFeature), nameof(DownloadAsync), pipelineItem.Item1.ProtectedObjectVersion.Guid);
            _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, ex);
        }

        return (pipelineItem.Item1, pipelineItem.Item3);
    }

    /// <summary>
    /// Middle stage that sorts each compared record by outcome. A record with no hash difference
    /// becomes OK. One that differs but is not the object's latest version becomes Corrupted. Only
    /// a differing latest version goes on to DownloadAsync with the flag set.
    /// </summary>
    private async ValueTask<(PipelineRecord, bool, VerificationStatus)> ProcessObjectsAsync((PipelineRecord, bool) pipelineItem, CancellationToken cancellationToken)
    {
        try
        {
            if (pipelineItem.Item1.Exception != null)
            {
                return (pipelineItem.Item1, false, VerificationStatus.Unknown);
            }

            if (!pipelineItem.Item2)
            {
                await _cloudRestService.SetVerificationStatusAsync(pipelineItem.Item1.ProtectedObjectVersion.Guid, VerificationStatus.OK, cancellationToken);
                Interlocked.Increment(ref _correctItemsCount);
                return (pipelineItem.Item1, false, VerificationStatus.OK);
            }

            // DownloadAsync fetches the item's current content, which can only stand in for the
            // latest version. Older differing versions are therefore marked Corrupted rather than
            // repaired.
            if (pipelineItem.Item1.ProtectedObject.LastVersionGuid != pipelineItem.Item1.ProtectedObjectVersion.Guid)
            {
                await _cloudRestService.SetVerificationStatusAsync(pipelineItem.Item1.ProtectedObjectVersion.Guid, VerificationStatus.Corrupted, cancellationToken);
                Interlocked.Increment(ref _corruptedItemsCount);
                return (pipelineItem.Item1, false, VerificationStatus.Corrupted);
            }

            return (pipelineItem.Item1, true, VerificationStatus.Unknown);
        }
        catch (Exception ex)
        {
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
                throw;
            }

            // Errors set Exception and return Unknown, so the record is filtered into the retry
            // list.
            _logger.ErrorWithSource(ex, "Can't process object '{id}'", nameof(DataVerificationFeature), nameof(ExecuteTaskAsync), pipelineItem.Item1.ProtectedObjectVersion.Guid);
            _errorHandler.SetError(pipelineItem.Item1.ProtectedObjectVersion.Guid, ex);
            pipelineItem.Item1.Exception = ex;
            return (pipelineItem.Item1, false, VerificationStatus.Unknown);
        }
    }

    /// <summary>
    /// Converts the Graph itemNotFound error into null. Any other ServiceException propagates to
    /// DownloadAsync's handlers.
    /// </summary>
    private async Task<DriveItem?> GetObjectFromGraphAsync(string userId, string id)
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
    /// First stage of every pass. It clears Exception first, so a record retried after an earlier
    /// failure starts clean.
    /// </summary>
    private async ValueTask<(PipelineRecord, bool)> CompareHashesAsync(PipelineRecord pipelineItem, CancellationToken cancellationToken)
    {
        pipelineItem.Exception = null;
        try
        {
            await using var versionStream = await _stageProvider.GetReadStreamAsync(new GuidStreamParameters(pipelineItem.ProtectedObject.Guid, pipelineItem.ProtectedObjectVersion.Guid), cancellationToken);
            // Copying the staged content through this stream produces the QuickXorHash that is
            // compared with the one stored for the version.
            await using var nullChecksumWriteStream = new NullChecksumWriteStream();

            await versionStream.CopyToAsync(nullChecksumWriteStream, cancellationToken);

            // The flag is true when the stored hash and the recomputed hash differ. It is false
            // when they match or when the comparison fails.
            var isEqual = pipelineItem.ProtectedObjectVersion.QuickXorHash != nullChecksumWriteStream.QuickXorHash;
            return (pipelineItem, isEqual);
        }
        catch (Exception ex)
        {
            if (TaskStateHandler.ShouldInterruptTask(ex))
            {
                throw;
            }

            _logger.ErrorWithSource(ex, "Can't compare hashes '{id}'", nameof(DataVerificationFeature), nameof(CompareHashesAsync), pipelineItem.ProtectedObjectVersion.Guid);
            _errorHandler.SetError(pipelineItem.ProtectedObjectVersion.Guid, ex);
            pipelineItem.Exception = ex;
            return (pipelineItem, false);
        }
        finally
        {
            // Called in finally, so the provider is told the version's stream is finished even
            // when reading or hashing throws.
            _stageProvider.FinishWithStream(pipelineItem.ProtectedObjectVersion.Guid);
        }
    }

    /// <summary>
    /// Walks the container tree depth-first, recursing into folders. It yields one record per file
    /// version and counts each one in the total.
    /// </summary>
    private async IAsyncEnumerable<PipelineRecord> GetAllProtectedObjectVersionsAsync(string containerId,
        string stagePath, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var protectedObject in _cloudRestService.GetProtectedObjectsChildrenWithVersionAsync(containerId, null, cancellationToken))
        {
            if (protectedObject.Type == ProtectedObjectType.Folder)
            {
                await foreach (var result in GetAllProtectedObjectVersionsAsync(protectedObject.Guid, stagePath, cancellationToken))
                {
                    yield return result;
                }
            }
            else
            {
                // Only versions still marked Unknown are checked, so versions verified in earlier
                // runs are skipped.
                foreach (var protectedObjectVersion in protectedObject.Versions.Where(protectedObjectVersion => protectedObjectVersion.VerificationStatus == VerificationStatus.Unknown))
                {
                    Interlocked.Increment(ref _totalItemsCount);
                    yield return new PipelineRecord(protectedObject, protectedObjectVersion, stagePath);
                }
            }
        }
    }

    /// <summary>
    /// Carries one file version through the pipeline. Exception is the only mutable member. Stages
    /// set it to mark a failure, and CompareHashesAsync clears it at the start of each pass.
    /// </summary>
    private sealed class PipelineRecord(
        ProtectedObjectDetailsWithVersions protectedObject,
        ProtectedObjectVersionDetails protectedObjectVersion,
        string stagePath)
    {
        public ProtectedObjectDetailsWithVersions ProtectedObject { get; } = protectedObject;
        public ProtectedObjectVersionDetails ProtectedObjectVersion { get; } = protectedObjectVersion;
        public string StagePath { get; } = stagePath;

        public Exception? Exception { get; set; }
    }

    /// <summary>
    /// Describes a freshly staged repair copy as backed up. It is turned into the positive
    /// confirmation request, and Size is always 0.
    /// </summary>
    private class StageObject(string externalSourceId, bool backedUp, string guid, string versionGuid, string stageFilename) : IStageObject
    {
        public string ExternalSourceId { get; } = externalSourceId;
        public bool BackedUp { get; } = backedUp;
        public string Guid { get; } = guid;
        public string VersionGuid { get; } = versionGuid;
        public long Size { get; } = 0L;
        public string StageFilename { get; } = stageFilename;
    }
}
