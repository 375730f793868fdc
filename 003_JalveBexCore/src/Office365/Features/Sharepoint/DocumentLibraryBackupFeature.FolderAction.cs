/*
 * Applies one detected change to a SharePoint document-library folder and lists the drive items a
 * backup pass should look at. ExecuteDriveFolderActionAsync takes a folder change (move, rename,
 * add, delete, undelete or none). It mirrors that change in the backup store through
 * _featureHelper and in the caller's protectedContainers collection, then reports progress
 * counters. GetIncrementalChangesAsync streams drive items from one of two sources: the direct
 * children of a given folder, or the drive's change feed, resumed from a stored synchronization
 * token when that token is set and still valid.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Autofac;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Encoding = System.Text.Encoding;
using JsonSerializer = System.Text.Json.JsonSerializer;
using File = System.IO.File;
using JalveBex.Core.Office365.Infrastructure.Handlers;

namespace JalveBex.Core.Office365.Features.Sharepoint;

/// <summary>
/// Represents a DocumentLibrary backup task.
/// </summary>
public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
{
    /// <summary>
    /// Returns a result flagged as modified only when a store call succeeded and the collection was
    /// updated. Exceptions that should interrupt the task are rethrown, while any other failure is
    /// logged and recorded against the drive item id. Callers must pass a non-null
    /// decoratedDriveItem, which is dereferenced without a check.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
    private async Task<ResultBackupDriveItem> ExecuteDriveFolderActionAsync(ICollection<ProtectedObjectDetails> protectedContainers, Drive drive, DetailsBackupDriveItem? decoratedDriveItem, ISharePointCloudTask cloudTask, string? privateChannelName = null)
    {
        try
        {
            // Any non-empty privateChannelName marks the folder as being in a private channel.
            var channelType = string.IsNullOrEmpty(privateChannelName) ? "Public" : "Private";
            var modified = false;

            // This metadata is serialized to JSON and stored with each container the Move, Rename
            // and Add paths create.
            var previousState = new Dictionary<string, object>
            {
                {"webUrl", decoratedDriveItem!.DriveItem.WebUrl!},
                {"channelType", channelType},
            };

            if (!string.IsNullOrEmpty(privateChannelName)) previousState.Add("channel", privateChannelName);

            {
                // Each case must set modified itself, because only a true value at the end
                // increments the successful-directories counter.
                switch (decoratedDriveItem.Action)
                {
                    // A move or a rename is handled as removing the old container and then
                    // creating or reviving one under the new parent and name.
                    case Office365ChangeType.Move:
                    case Office365ChangeType.Rename:
                        if (decoratedDriveItem.LastVersion == null) throw new InvalidOperationException("Missing LastVersion");
                        // If the removal reports false, nothing else happens and the folder counts
                        // as unmodified.
                        var result = await _featureHelper.RemoveContainerAsync(cloudTask, decoratedDriveItem.LastVersion);

                        if (result)
                        {
                            // The old entry leaves the collection before the lookup, so the lookup
                            // cannot match the container that was just removed.
                            protectedContainers.Remove(decoratedDriveItem.LastVersion);
                            if (decoratedDriveItem.Parent == null) throw new InvalidOperationException("Missing Parent");
                            // A deleted container with the same parent and new name is revived in
                            // place rather than creating a duplicate. SingleOrDefault throws if
                            // more than one container matches, and that lands in the catch below.
                            var deleteFolder = protectedContainers.SingleOrDefault(x =>
                                x.ParentGuid == decoratedDriveItem.Parent.Guid &&
                                x.Name == decoratedDriveItem.DriveItem.Name);

                            // A matching container that is still live falls through to the create
                            // branch, like no match at all.
                            if (deleteFolder is {Deleted: true})
                            {
                                // Reviving reuses the existing container's Guid and ties it to the
                                // current drive item id.
                                decoratedDriveItem.LastVersion = await _featureHelper.UpdateContainerAsync(cloudTask, deleteFolder.Guid!, ContainerState.Other, decoratedDriveItem.DriveItem.Id!);
                            }
                            else
                            {
                                // The modified time is converted to Unix milliseconds; for
                                // example, 1970-01-01T00:00:01Z becomes 1000.
                                if (decoratedDriveItem.DriveItem.LastModifiedDateTime == null) throw new InvalidOperationException("Missing LastModifiedDateTime");

                                decoratedDriveItem.LastVersion = await _featureHelper.CreateContainer(
                                    cloudTask, decoratedDriveItem.Parent, decoratedDriveItem.DriveItem.Name!,
                                    new DateTimeOffset(decoratedDriveItem.DriveItem.LastModifiedDateTime.Value.UtcDateTime).ToUnixTimeMilliseconds(),
                                    DocumentLibraryDirectory, decoratedDriveItem.DriveItem.Id!, JsonConvert.SerializeObject(previousState))
                                    ?? throw new InvalidOperationException("Can't create container");
                            }

                            // Only a container that IsExists accepts goes back into the collection
                            // and counts as a change.
                            if (IsExists(decoratedDriveItem.LastVersion))
                            {
                                protectedContainers.Add(decoratedDriveItem.LastVersion);
                                modified = true;
                            }
                        }

                        break;
                    // A new folder needs a known parent; its container is created directly,
                    // without first looking for a deleted match.
                    case Office365ChangeType.Add:
                        
                        if (decoratedDriveItem.DriveItem.LastModifiedDateTime == null) throw new InvalidOperationException("Missing LastModifiedDateTime");

                        decoratedDriveItem.LastVersion = await _featureHelper.CreateContainer(
                            cloudTask, decoratedDriveItem.Parent ?? throw new InvalidOperationException("Missing parent"), 
                            decoratedDriveItem.DriveItem.Name!,
                            new DateTimeOffset(decoratedDriveItem.DriveItem.LastModifiedDateTime.Value.UtcDateTime).ToUnixTimeMilliseconds(),
                            DocumentLibraryDirectory, decoratedDriveItem.DriveItem.Id!, JsonConvert.SerializeObject(previousState));

                        if (IsExists(decoratedDriveItem.LastVersion))
                        {
                            protectedContainers.Add(decoratedDriveItem.LastVersion);
                            modified = true;
                        }

                        break;
                    // A delete keeps the container in the collection as a tombstone marked
                    // Deleted, rather than dropping it.
                    case Office365ChangeType.Delete:
                    {
                        if (decoratedDriveItem.LastVersion == null) throw new InvalidOperationException("Missing LastVersion");

                        // delete any files and folders in specified folder
                        var result1 = await _featureHelper.RemoveContainerAsync(cloudTask, decoratedDriveItem.LastVersion);

                        if (result1)
                        {
                            // Removing, flagging and re-adding the entry leaves the flagged
                            // instance in the collection, where a later move or rename can find
                            // and revive it.
                            protectedContainers.Remove(decoratedDriveItem.LastVersion);
                            decoratedDriveItem.LastVersion.Deleted = true;
                            protectedContainers.Add(decoratedDriveItem.LastVersion);

                            // For example, Path "/Docs" and Name "A" give "/Docs/A". A child with
                            // Path "/Docs/A/B" then matches, but "/Docs/AB" does not, because of
                            // the trailing slash in the prefix test.
                            var folderName = $"{decoratedDriveItem.LastVersion.Path}/{decoratedDriveItem.LastVersion.Name}";

                            // The loop only sets flags on existing entries, so the collection is
                            // not changed while it is being enumerated.
                            foreach (var childDriveItem in protectedContainers)
                                if (childDriveItem.Path != null && (childDriveItem.Path == folderName || childDriveItem.Path.StartsWith(folderName + "/")))
                                {
                                    childDriveItem.Deleted = true;
                                    _featureHelper.Logger.Information("{DriveItemType} '{Name}', path '{Path}', action '{Action}' status 'succeeded'",
                                        DriveItemType.Folder, childDriveItem.Name, childDriveItem.Path, Office365ChangeType.Delete);
                                }

                            // The delete counts as a change even when no descendant matched.
                            modified = true;
                        }

                        break;
                    }
                    // An undelete is applied only if the container is present in the collection;
                    // otherwise the result stays unmodified.
                    case Office365ChangeType.Undelete:

                        if (decoratedDriveItem.LastVersion == null) throw new InvalidOperationException("Missing LastVersion");

                        if (protectedContainers.Remove(decoratedDriveItem.LastVersion))
                        {
                            // The store update returns the container that replaces the removed
                            // entry, and it is re-added only if it exists.
                            decoratedDriveItem.LastVersion = await _featureHelper.UpdateContainerAsync(cloudTask, decoratedDriveItem.LastVersion.Guid!, ContainerState.Other, decoratedDriveItem.DriveItem.Id!);
                            
                            if (IsExists(decoratedDriveItem.LastVersion))
                            {
                                protectedContainers.Add(decoratedDriveItem.LastVersion);
                                modified = true;
                            }
                        }

                        break;
                    // An unchanged folder bumps the skipped counter and returns early, so the
                    // success counter below is never reached.
                    case Office365ChangeType.None:
                        _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(skippedDirectories: 1));
                        var actionError1 = new ResultBackupDriveItem(drive, decoratedDriveItem.DriveItem, decoratedDriveItem.Action, true);
                        return actionError1;
                    default:
                        break;
                }
            }

            if (modified)
                _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(successfulDirectories: 1));

            var actionSuccess = new ResultBackupDriveItem(drive, decoratedDriveItem.DriveItem, decoratedDriveItem.Action, modified);
            return actionSuccess;
        }
        catch (Exception e)
        {
            // Interruption exceptions propagate so the whole task can stop instead of recording a
            // per-item error.
            if (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }

            _featureHelper.Logger.Error(e, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(ExecuteDriveFolderActionAsync));
            // The error is keyed by drive item id, and the returned result is built without the
            // modified flag.
            _featureHelper.ErrorHandler.SetError(decoratedDriveItem.DriveItem.Id!, e);

            var actionError = new ResultBackupDriveItem(drive, decoratedDriveItem.DriveItem, decoratedDriveItem.Action);
            return actionError;
        }
    }

    /// <summary>
    /// Yields the items lazily; the caller's enumeration drives the Graph paging.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
    private async IAsyncEnumerable<DriveItem?> GetIncrementalChangesAsync(string? siteId, string? driveId, string? parentFolderId, SynchronizationToken? synchronizationToken, CancellationToken? token)
    {
        _featureHelper.Logger.Debug("Method: {@MethodName}", $"{nameof(GetIncrementalChangesAsync)}");

        var oneNoteFolders = new HashSet<string>();
        var options = new List<Option>();
        var uniqueHashSet = new HashSet<string>();

        // The token is checked for validity only when it is set. An unset or invalid token leaves
        // options empty, so the change feed starts without a resume point.
        if (synchronizationToken is {IsSet: true} && await IsTokenValidAsync(siteId!, driveId!, synchronizationToken))
        {
            ArgumentNullException.ThrowIfNull(driveId, nameof(driveId));
            // The validated token is remembered per drive id, overwriting any earlier entry for
            // the same drive.
            SynchronizationTokens[driveId] = synchronizationToken;

            // SharePoint wants token as query option
            var queryOption = GetQueryOption(synchronizationToken, WellKnownDriveName.SharePoint);
            if (queryOption != null) options.Add(queryOption);
        }

        // A folder id switches to listing that folder's children, and in that case the token query
        // options are not used.
        if (!string.IsNullOrEmpty(parentFolderId))
        {
            var response = _documentLibraryFeatureHelper.GetDriveChildrenAsync(_graphClient, siteId!, driveId!, parentFolderId);
            await foreach (var driveItem in response)
            {
                yield return driveItem;
            }
        }
        else
        {
            // Without a folder id, the whole drive's change feed is read using any token option
            // gathered above.
            var changes = DriveChangesServiceAsync(siteId!, driveId!, options);

            await foreach (var driveItem in changes)
            {
                yield return driveItem;
            }
        }
    }
}
