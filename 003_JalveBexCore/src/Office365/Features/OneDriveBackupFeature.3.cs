/*
 * Akka.NET stream stages for a OneDrive backup. The Decorate stages label each drive item with an
 * Office365ChangeType by matching it against stored protected objects. SaveFilesToFileSystem
 * downloads file content into the stage provider. ExceptionFlow reduces a per-item exception to an
 * "exist" flag, and its output tuple is the input of both PostBackupFlow, which updates the shared
 * counters and publishes diagnostics, and UnprotectedItemsFlow, which moves item Ids between the
 * unprotected and protected dictionaries. Errors are recorded in ErrorHandler keyed by the drive
 * item Id and cleared there when a later stage reports success for the same Id.
 */
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Infrastructure.Attributes;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.SelridorRestCommunication.Query;
using JalveBex.Core.Office365.Configuration;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Filters;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Filter;
using JalveBex.Core.Office365.Infrastructure.RemoteHistory;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.FilterProviders;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.StreamHandlers.QueryHandlers.DriveItemsQueryHandlers;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Akka.Streams.Actors;
using JalveBex.Core.Office365.Exceptions;
using JalveBex.Core.Office365.Filters.DriveItem;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Services.Download;
using JalveBex.Core.Office365.Infrastructure.Services.Throttle;
using JalveBex.Core.Office365.Infrastructure.Services.TimeTransfer;
using JalveBex.Core.Office365.Infrastructure.Services.Upload;
using JalveBex.Core.Office365.Providers.Account;
using JalveBex.Core.Office365.Providers.HistoryStateToken;
using JalveBex.Core.Office365.Providers.Httptransferization;
using JalveBex.Core.Office365.Providers.RemoteHistoryStorages;
using JalveBex.Core.Office365.StreamHandlers.Builders;
using JalveBex.Core.Office365.Tools.Client;
using JalveBex.Core.Office365.Tools.Extensions;
using Akka.Streams.Implementation.Fusing;
using JalveBex.Core.Office365.Infrastructure.Services.Download.DriveItemDownloadService;

namespace JalveBex.Core.Office365.Features
{
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        /// <summary>
        /// Pass-through stage that only updates counters and publishes diagnostics. Tuples leave it
        /// unchanged.
        /// </summary>
        private Flow<(DriveItem, Office365ChangeType, bool, bool), (DriveItem, Office365ChangeType, bool, bool), NotUsed> PostBackupFlow(OfficeTaskDetails task)
        {
            return Flow
                .Create<(DriveItem driveItem, Office365ChangeType changeType, bool success, bool skipped)>()
                .Select(current =>
                {
                    // The skipped flag counts toward skipped items before success is checked, so a
                    // failed item that was skipped is counted too.
                    if (current.skipped)
                    {
                        _totalSkippedItemsCount.IncrementAndGet();
                    }

                    // Failed items go through untouched: their recorded error stays in
                    // ErrorHandler and no success counter moves.
                    if (!current.success)
                    {
                        return current;
                    }

                    // A success removes any error stored earlier under this Id, such as one set by
                    // SaveFilesToFileSystem or DecorateDriveFileWithAction.
                    ErrorHandler.ClearError(current.driveItem.Id);

                    // The folder and file checks are separate ifs rather than an else chain, so
                    // each is tested on its own.
                    if (current.driveItem.IsDriveFolder())
                    {
                        // A folder whose change type is None was already in sync, so it only
                        // counts as a skipped container.
                        if (current.changeType == Office365ChangeType.None)
                        {
                            _totalSkippedContainersCount.IncrementAndGet();
                        }
                        else
                        {
                            // Folder diagnostics put 1 in the Counter's second position. The file
                            // branch below uses the first position instead.
                            Mediator.Publish(
                                new DiagnosticData(task.Guid,
                                task.FeatureId,
                                new Counter(null, 1, null, null, null, null),
                                null,
                                null,
                                TaskStateType.RUNNING),
                                task.CancellationSource.Token);
                            _successContainersCount.IncrementAndGet();
                        }
                    }

                    // A file with change type None counts as a skipped item. Any other change
                    // publishes a file Counter plus a DeltaCounter of 1.
                    if (current.driveItem.IsDriveFile())
                    {
                        if (current.changeType == Office365ChangeType.None)
                        {
                            _totalSkippedItemsCount.IncrementAndGet();
                        }
                        else
                        {
                            Mediator.Publish(
                                new DiagnosticData(task.Guid,
                                task.FeatureId,
                                new Counter(1, null, null, null, null, null),
                                new DeltaCounter(1, null),
                                null,
                                TaskStateType.RUNNING),
                                task.CancellationSource.Token);
                            _successItemsCount.IncrementAndGet();
                        }
                    }

                    return current;
                });
        }

        /// <summary>
        /// Tuple input: Item1 is the drive item, Item2 the change type, Item3 the protected object
        /// details, Item4 the stage metadata and Item5 a flag. Item5 is carried into the seventh
        /// output slot and, when true, means no download. Up to Configuration.ConcurrencySize
        /// downloads run at once, and SelectAsync keeps the output in input order. Output slots
        /// hold success, the ProtectedObjectGuid and TempGuid from the metadata, the flag, and the
        /// caught exception if any.
        /// </summary>
        private Flow<(DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool), (DriveItem, Office365ChangeType, ProtectedObjectDetails, bool, string, string, bool, Exception), NotUsed> SaveFilesToFileSystem(OfficeTaskDetails task)
        {
            return Flow.Create<(DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool)>()
                .SelectAsync(Configuration.ConcurrencySize, async data =>
                {
                    try
                    {
                        // Metadata marked invalid, or a set Item5 flag, yields an unsuccessful
                        // tuple with no content request. A null Item4 does not match the property
                        // pattern, so it goes on to the download.
                        if (data.Item4 is { IsValid: false} || data.Item5)
                        {
                            return (data.Item1, data.Item2, data.Item3, false, null, null, data.Item5, default);
                        }

                        // Size.Value throws when Graph returned no size. The general catch below
                        // records that as an error for the item.
                        var length = data.Item1.Size.Value;

                        // Only a positive size opens a content stream. Zero-size files save
                        // Stream.Null, so a 0-byte file makes no download request. The await using
                        // disposes the stream when the lambda ends, on success or on failure.
                        await using var fileContent = length > 0
                            ? _driveItemProvider.GetContentStream(account: null, data.Item1, cancellationToken: task.CancellationSource.Token)
                            : Stream.Null;
                        try
                        {
                            // The timer covers only the save. The finally stops it even when
                            // SaveAsync throws, so a failed transfer never leaves it running.
                            TransferTimeHandler.Start();

                            // The QuickXorHash, when Graph provides one, is passed along with the
                            // content. A HashMismatchException or InvalidFileSizeException coming
                            // out of this call is handled by the catches below.
                            await StageProvider.SaveAsync(fileContent, data.Item4, data.Item1.File.Hashes?.QuickXorHash, cancellationToken: task.CancellationSource.Token);
                        }
                        finally
                        {
                            TransferTimeHandler.Stop();
                        }


                        // Backup size grows by the stream's Length, which is 0 for the Stream.Null
                        // case.
                        _backupSize.AddAndGet(fileContent.Length);

                        await Mediator.Publish(
                            new DiagnosticData(requestId: task.Guid,
                            featureId: task.FeatureId,
                            fileDelta: new DeltaCounter(null, fileContent.Length),
                            status: TaskStateType.RUNNING),
                            task.CancellationSource.Token);

                        // A success returns true plus the metadata's ProtectedObjectGuid and
                        // TempGuid, which later stages use to refer to the stored file.
                        return (data.Item1, data.Item2, data.Item3, true, data.Item4.ProtectedObjectGuid, data.Item4.TempGuid, data.Item5, default);
                    }
                    catch(AggregateException ae) when(ae.InnerException is ServiceException sex && sex.IsMatch("itemNotFound"))
                    {
                        Logger.WarningWithSource($"item {{item}} is skip by {{errorCode}}", nameof(OneDriveBackupFeature), nameof(SaveFilesToFileSystem), data.Item1.Id, sex.Error.Code);

                        return (data.Item1, data.Item2, data.Item3, false, data.Item4?.ProtectedObjectGuid, data.Item4?.TempGuid, true, sex);
                    }
                    catch (InvalidFileSizeException ex)
                    {
                        // A size mismatch is recorded against the item's Id. The exception travels
                        // on in the eighth slot so ExceptionFlow can inspect it.
                        Logger.Error("Files size don't match. File details: Name={dataDriveItemName}, TempGuid={dataMetadataResponseTempFileName}, Id={dataDriveItemId}", data.Item1.Name, data.Item4.TempGuid, data.Item1.Id);
                        ErrorHandler.SetError(data.Item1.Id, ex);

                        return (data.Item1, data.Item2, data.Item3, false, data.Item4?.ProtectedObjectGuid, data.Item4?.TempGuid, data.Item5, ex);
                    }
                    catch (HashMismatchException ex)
                    {
                        // A hash mismatch is handled the same way as a size mismatch: recorded,
                        // and the exception passed on.
                        Logger.Error(ex, "Hash mismatch for file: {Id}", data.Item1.Id);
                        ErrorHandler.SetError(data.Item1.Id, ex);

                        return (data.Item1, data.Item2, data.Item3, false, data.Item4?.ProtectedObjectGuid, data.Item4?.TempGuid, data.Item5, ex);
                    }
                    catch (DeviceOutOfSpaceException)
                    {
                        // Running out of disk space is not turned into a per-item result.
                        // Rethrowing it fails this stage instead of trying every remaining file.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is recorded in ErrorHandler, but the eighth slot is
                        // left default (null). ExceptionFlow therefore sees no exception for these
                        // items.
                        Logger.ErrorWithSource(ex, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(SaveFilesToFileSystem));
                        ErrorHandler.SetError(data.Item1.Id, ex);


                        return (data.Item1, data.Item2, data.Item3, false, data.Item4?.ProtectedObjectGuid, data.Item4?.TempGuid, data.Item5, default);
                    }
                });
        }

        /// <summary>
        /// Works out the change type of a file against the containers list and the protected
        /// objects stored for the file's Id. Parallelism 1 keeps one REST lookup in flight at a
        /// time.
        /// </summary>
        private Flow<DriveItem, (DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), NotUsed> DecorateDriveFileWithAction(OfficeTaskDetails task, LockingList<ProtectedObjectDetails> containers)
        {
            return Flow.Create<DriveItem>()
                .SelectAsync(1, async file =>
                {
                    try
                    {
                        // The first choice of parent is a non-deleted container whose
                        // ExternalSourceId equals the file's parent Id.
                        var parent = containers.FirstOrDefault(c => !c.Deleted && c.ExternalSourceId == file.ParentReference.Id);
                        // A forced full backup marks every file Update and skips the REST lookup,
                        // so the item slot is null.
                        if (task.Options.ForceFullBackup)
                        {
                            return (file, Office365ChangeType.Update, null, parent);
                        }

                        // Fallback parent: match on parent name as well as Id, this time without
                        // excluding deleted containers.
                        if (!IsExists(parent))
                        {
                            parent = containers.FirstOrDefault(c => c.Name == file.ParentReference.Name && c.ExternalSourceId == file.ParentReference.Id);
                        }

                        // When the service returns several protected objects for the file Id, the
                        // last one is used.
                        var item = (await _selridorRestService.GetProtectedObjectsByExternalIdAsync(
                                file.Id, 
                                cancellationToken: task.CancellationSource.Token))
                            .LastOrDefault();

                        var onedriveCreateAction = Office365ChangeType.None;
                        if (IsDeleted(file))
                        {
                            // Define vault object path for later deletion and via trash or permanent
                            file.AdditionalData ??= new Dictionary<string, object>();
                            // Stores "Path/Name" of the stored object for the later delete. If no
                            // object was found, the concatenation of two nulls around "/" gives
                            // just "/".
                            file.AdditionalData["PathObjectDeleted"] = item?.Path + "/" + item?.Name;

                            // A deleted file with no stored object keeps None, since there is
                            // nothing in the vault to delete.
                            if (IsExists(item))
                            {
                                onedriveCreateAction = IsSynchronized(file, item, parent) ? Office365ChangeType.None : Office365ChangeType.Delete;
                            }
                        }
                        else
                        {
                            // A live file needs a parent. Without one it returns Unknown with an
                            // error log, but nothing is recorded in ErrorHandler.
                            if (parent == null)
                            {
                                Logger.Error("Parent '{id}' not exists", file.ParentReference.Id);
                                return (file, Office365ChangeType.Unknown, item, parent);
                            }

                            // When the service knows nothing by Id, the file can still match a
                            // container with the same name under the same parent Guid.
                            if (!IsExists(item))
                            {
                                item = containers.FirstOrDefault(c => c.Name == file.Name && c.Parent.Guid == parent.Guid);
                            }

                            // Order matters: synchronized beats removed, removed beats moved, and
                            // moved beats renamed. An existing object that matches none of these
                            // ends as Update. With no stored object at all, the file is also
                            // Update.
                            if (IsExists(item))
                            {
                                if (IsSynchronized(file, item, parent))
                                {
                                    onedriveCreateAction = Office365ChangeType.None;
                                }
                                else if (IsRemoved(item))
                                {
                                    onedriveCreateAction = Office365ChangeType.Undelete;
                                }
                                else if (IsMoved(file, item, parent))
                                {
                                    onedriveCreateAction = Office365ChangeType.Move;
                                }
                                else if (IsRenamed(file, item, parent))
                                {
                                    onedriveCreateAction = Office365ChangeType.Rename;
                                }
                                else
                                {
                                    onedriveCreateAction = Office365ChangeType.Update;
                                }
                            }
                            else
                            {
                                onedriveCreateAction = Office365ChangeType.Update;
                            }
                        }

                        return (file, onedriveCreateAction, item, parent);
                    }
                    catch (SelridorTaskCanceledException)
                    {
                        // Cancellation from the REST layer is rethrown so that it fails the stream
                        // rather than becoming an Unknown item.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is recorded against the file Id and returns Unknown
                        // with no item and no parent.
                        Logger.ErrorWithSource(ex, "has thrown an exception", nameof(OneDriveBackupFeature), nameof(DecorateDriveFileWithAction));
                        ErrorHandler.SetError(file.Id, ex);

                        return (file, Office365ChangeType.Unknown, null, null);
                    }
                });
        }
        
        /// <summary>
        /// The folder version of the file classification. It reads only the in-memory
        /// workingContainers, with no REST call, and runs synchronously through FromFunction.
        /// </summary>
        private Flow<DriveItem, (DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails), NotUsed> DecorateDriveFolderWithAction(LockingList<ProtectedObjectDetails> workingContainers, OfficeTaskDetails task)
        {
            
            return Flow.FromFunction<DriveItem, (DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails)>(driveItem => {
                    // Parent lookup and the forced-full-backup short cut work the same way as in
                    // DecorateDriveFileWithAction.
                    var parent = workingContainers.FirstOrDefault(c => !c.Deleted && c.ExternalSourceId == driveItem.ParentReference.Id);
                    if (task.Options.ForceFullBackup)
                    {
                        return (driveItem, Office365ChangeType.Update, null, parent);
                    }

                    if (!IsExists(parent))
                    {
                        parent = workingContainers.FirstOrDefault(c => c.Name == driveItem.ParentReference.Name && c.ExternalSourceId == driveItem.ParentReference.Id);
                    }

                    // Prefers the last non-deleted container with the folder's Id. A folder whose
                    // Publication is null or "private" may also match a deleted one, so that a
                    // removed folder can be found and undeleted.
                    var item = workingContainers.LastOrDefault(c => c.ExternalSourceId == driveItem.Id && !(c.Deleted));
                    if (item is null && (driveItem.Publication is null || driveItem.Publication.Level == "private"))
                    {
                        item = workingContainers.LastOrDefault(c => c.ExternalSourceId == driveItem.Id);
                    }

                    if (!IsExists(item))
                    {
                        // Fallback by content hash: the folder's SHA-1 value is rehashed to
                        // SHA-256 and compared with the stored Hash. Same-Id matches come first.
                        // Private folders then accept any non-deleted container with that hash,
                        // whatever its Id.
                        var hash = $"{driveItem.CalculateSha1Hash()}".ToHashSha256();
                        item = workingContainers.FirstOrDefault(c => c.Hash == hash && !(c.Deleted) && c.ExternalSourceId == driveItem.Id);
                        if (item is null && (driveItem.Publication is null || driveItem.Publication.Level == "private"))
                        {
                            item = workingContainers.FirstOrDefault(c => c.Hash == hash && !(c.Deleted));
                        }
                    }

                    var onedriveCreateAction = Office365ChangeType.None;
                    
                    if (IsDeleted(driveItem))
                    {
                        // Define vault object path for later deletion via u permanent
                        driveItem.AdditionalData ??= new Dictionary<string, object>();
                        // Same "Path/Name" record as for files, and it is "/" when no container
                        // matched.
                        driveItem.AdditionalData["PathObjectDeleted"] = item?.Path + "/" + item?.Name;
                        
                        if (IsExists(item))
                        {
                            onedriveCreateAction = IsSynchronized(driveItem, item, parent) ? Office365ChangeType.None : Office365ChangeType.Delete;
                        }
                    }
                    else
                    {
                        if (!IsExists(item))
                        {
                            // parent?.Guid lets a folder with no known parent match containers
                            // whose Parent.Guid is null.
                            item = workingContainers.FirstOrDefault(c => c.Name == driveItem.Name && c.Parent.Guid == parent?.Guid);
                        }
                        // Unlike files, an existing folder that is synchronized-false but not
                        // removed, shared, moved or renamed keeps None instead of becoming Update.
                        if (IsExists(item))
                        {
                            if (IsSynchronized(driveItem, item, parent))
                            {
                                onedriveCreateAction = Office365ChangeType.None;
                            }
                            else if (IsRemoved(item))
                            {
                                onedriveCreateAction = Office365ChangeType.Undelete;
                            }
                            else if (driveItem.Publication is not null && driveItem.Publication.Level != "private")
                            {
                                onedriveCreateAction = Office365ChangeType.Update;
                            }
                            else if (IsMoved(driveItem, item, parent))
                            {
                                onedriveCreateAction = Office365ChangeType.Move;
                            }
                            else if (IsRenamed(driveItem, item, parent))
                            {
                                onedriveCreateAction = Office365ChangeType.Rename;
                            }
                        }
                        else
                        {
                            onedriveCreateAction = Office365ChangeType.Update;
                        }
                    }
                    return (driveItem, onedriveCreateAction, item, parent);
                });
        }

        /// <summary>
        /// Drops the exception slot and folds it into the fourth flag, called exist downstream. The
        /// flag is true when the exception is a Graph ServiceException with HTTP 404 or when the
        /// incoming flag was already set.
        /// </summary>
        private Flow<(DriveItem, Office365ChangeType, bool, bool, Exception), (DriveItem, Office365ChangeType, bool, bool), NotUsed> ExceptionFlow()
        {
            return Flow.Create<(DriveItem, Office365ChangeType, bool, bool, Exception)>()
                .SelectAsync(1, current =>
                {
                    var (driveItem, action, success, _, e) = current;
                    // For example, the itemNotFound result from SaveFilesToFileSystem arrives with
                    // the flag already true, so exist is true whatever the exception's status
                    // code.
                    var exist = e is ServiceException { StatusCode: System.Net.HttpStatusCode.NotFound } || current.Item4;
                    
                    return Task.FromResult((driveItem, action, success, exist));
                });
        }

        /// <summary>
        /// Keeps both dictionaries keyed by drive item Id, so that one Id sits in at most one of
        /// them after each item passes. Both dictionaries are shared with the caller, which reads
        /// them after the stream.
        /// </summary>
        private Flow<(DriveItem, Office365ChangeType, bool, bool), (DriveItem, Office365ChangeType, bool, bool), NotUsed> UnprotectedItemsFlow(
            ConcurrentDictionary<string, DriveItem> unprotectedItems,
            ConcurrentDictionary<string, DriveItem> protectedItems
            )
        {
            return Flow
                .Create<(DriveItem driveItem, Office365ChangeType changeType, bool success, bool exist)>()
                .Select(current =>
                {
                    // An item found to exist, or saved successfully, is moved to protected, with a
                    // null value. This only happens if it was in unprotected, so a first-time
                    // success adds nothing.
                    if (current.exist)
                    {
                        if (unprotectedItems.TryRemove(current.driveItem.Id, out _))
                        {
                            protectedItems.TryAdd(current.driveItem.Id, null);
                        }
                    }
                    else if (current.success)
                    {
                        if (unprotectedItems.TryRemove(current.driveItem.Id, out _))
                        {
                            protectedItems.TryAdd(current.driveItem.Id, null);
                        }
                    }
                    else
                    {
                        // The failed item is stamped with the current Unix time in milliseconds
                        // and its change type under "Action". The stamp is written even when the
                        // Id is already in unprotected and TryAdd keeps the earlier instance.
                        var unprocessed = current.driveItem;
                        unprocessed.AdditionalData ??= new Dictionary<string, object>();
                        unprocessed.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        unprocessed.AdditionalData["Action"] = current.changeType;

                        // Only a newly added unprotected entry removes the Id from protected. A
                        // repeat failure leaves both dictionaries as they were.
                        if (unprotectedItems.TryAdd(current.driveItem.Id, current.driveItem))
                        {
                            protectedItems.TryRemove(current.driveItem.Id, out _);
                        }
                    }

                    // The tuple goes on unchanged. Only the drive item's AdditionalData may have
                    // been modified.
                    return (current.driveItem, current.changeType, current.success, current.exist);
                });

        }
    }
}
