/*
 * Downloads each OneDrive item's content into staging storage as an Akka Streams stage, turning
 * every input tuple into a StageObject that records whether the item was staged. Items with an
 * invalid metadata response or a set sixth flag pass through unstaged; the rest wait for staging,
 * stream their content, get timed, add to task progress and carry the staged filename. Failures
 * other than a null parent or exceptions TaskStateHandler marks as interrupting become unsaved
 * StageObjects, so the stream keeps running.
 */
using Akka;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using static JalveBex.Core.Constants;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using User = Microsoft.Graph.User;
using Serilog;

namespace JalveBex.Core.Office365.Features.OneDrive;
public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
{
    /// <summary>
    /// Tuple order: parent details, drive item, change type, second details object, metadata
    /// response, and a flag copied into every StageObject.
    /// </summary>
    private Flow<ValueTuple<ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool>, StageObject<DriveItem>, NotUsed>
        SaveFilesToFileSystem(ICloudTask task, User sourceAccount)
    {
        // SelectAsync runs up to ConcurrencySize items at once but emits results in input order.
        return Flow.Create<ValueTuple<ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool>>()
            .SelectAsync(Configuration.ConcurrencySize, async data =>
            {
                // This check sits outside the try, so a null parent fails the whole stream instead
                // of becoming an error StageObject.
                ArgumentNullException.ThrowIfNull(data.Item1, "data.Parent");
                try
                {
                    // A null metadata response does not skip here; it reaches the null check below
                    // and lands in the general catch.
                    if ((data.Item5 != null && !data.Item5.IsValid) || data.Item6)
                    {
                        // Skipped items carry empty guids and no exception, so they are not
                        // counted as errors.
                        return new StageObject<DriveItem>(data.Item1, data.Item2, data.Item3, data.Item4, data.Item2.Id, false, string.Empty, string.Empty, data.Item6);
                    }

                    // Staging readiness is awaited before any content request is opened.
                    await _cloudRestService.WaitForStagingAsync("OneDriveBackupFeature", "SaveFilesToFileSystem", Configuration.RetryTime, task.CancellationSource.Token);

                    // Zero-size items use Stream.Null and make no download call; the stream is
                    // disposed only after its length feeds progress.
                    await using Stream stream = data.Item2.Size > 0 ? await _driveItemProvider.GetContentStreamAsync(sourceAccount.Id, data.Item2, task.CancellationSource.Token) : Stream.Null;
                    try
                    {
                        ArgumentNullException.ThrowIfNull(data.Item5, "data.MetadataResponse");
                        TransferTimeHandler.Start();
                        // The QuickXorHash may be null when the item has no hash set.
                        await StageProvider.SaveAsync(stream, data.Item5, data.Item2.File.Hashes?.QuickXorHash, task.CancellationSource.Token);
                    }
                    finally
                    {
                        // Stopping in finally keeps the transfer timer balanced even when saving
                        // throws.
                        TransferTimeHandler.Stop();
                    }

                    _featureHelper.SetProgress(task, transferSize: stream.Length);

                    // The filename is derived from the same object and version guids placed in the
                    // StageObject.
                    var filename = StageProvider.GetStageFilename(data.Item5.ProtectedObjectGuid, data.Item5.ProtectedObjectVersionGuid);
                    return new StageObject<DriveItem>(data.Item1, data.Item2, data.Item3, data.Item4, data.Item2.Id, true, data.Item5.ProtectedObjectGuid, data.Item5.ProtectedObjectVersionGuid, data.Item6, StagingFile: filename);
                }
                catch (AggregateException e) when (e.InnerException is ServiceException { } s && s.IsMatch("itemNotFound"))
                {
                    // itemNotFound is logged as a warning only and not recorded in ErrorHandler,
                    // though the exception travels with the StageObject.
                    Logger.WarningWithSource("item {item} is skip by {errorCode}", nameof(OneDriveBackupFeature), nameof(SaveFilesToFileSystem), data.Item2.Id, s.Error.Code);
                    return new StageObject<DriveItem>(data.Item1, data.Item2, data.Item3, data.Item4, data.Item2.Id, false, data.Item5?.ProtectedObjectGuid ?? string.Empty, data.Item5?.ProtectedObjectVersionGuid ?? string.Empty, data.Item6, e);
                }
                catch (InvalidFileSizeException ex)
                {
                    Logger.Error("Files size don't match. File details: Name={DataDriveItemName}, TempGuid={DataMetadataResponseTempFileName}, Id={DataDriveItemId}",
                        data.Item2.Name,
                        data.Item5?.ProtectedObjectVersionGuid ?? string.Empty,
                        data.Item2.Id);

                    // Errors are keyed by drive item id.
                    ErrorHandler.SetError(data.Item2.Id, ex);
                    return new StageObject<DriveItem>(data.Item1, data.Item2, data.Item3, data.Item4, data.Item2.Id, false, data.Item5?.ProtectedObjectGuid ?? string.Empty, data.Item5?.ProtectedObjectVersionGuid ?? string.Empty, data.Item6, ex);
                }
                catch (HashMismatchException ex)
                {
                    Logger.Error(ex, "Hash mismatch for file: {Id}", data.Item2.Id);
                    ErrorHandler.SetError(data.Item2.Id, ex);
                    return new StageObject<DriveItem>(data.Item1, data.Item2, data.Item3, data.Item4, data.Item2.Id, false,
                        data.Item5?.ProtectedObjectGuid ?? string.Empty, data.Item5?.ProtectedObjectVersionGuid ?? string.Empty, data.Item6, ex);
                }
                catch (Exception e)
                {
                    // Interrupting exceptions are rethrown so the stage fails and the task stops;
                    // all others are recorded per item.
                    if (TaskStateHandler.ShouldInterruptTask(e))
                    {
                        throw;
                    }

                    Logger.ErrorWithSource(e, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(SaveFilesToFileSystem));
                    ErrorHandler.SetError(data.Item2.Id, e);
                    return new StageObject<DriveItem>(data.Item1, data.Item2, data.Item3, data.Item4, data.Item2.Id, false, data.Item5?.ProtectedObjectGuid ?? string.Empty, data.Item5?.ProtectedObjectVersionGuid ?? string.Empty, data.Item6, e);
                }
            });
    }
}
