/*
 * Applies one detected change on a SharePoint drive folder to the backup's containers, and streams
 * the drive items that a backup pass walks. ExecuteDriveFolderActionAsync branches on the item's
 * change type. It removes, creates, re-points or flags containers through _featureHelper and edits
 * the caller's protectedContainers collection in place, so later items see the new state.
 * GetIncrementalChangesAsync yields either the children of one folder or the root children. When a
 * valid synchronization token is given, it also records that token in SynchronizationTokens under
 * the drive id and passes a query option built from it to the root listing.
 */
using Akka.Streams;
using Akka.Streams.Dsl;
using Autofac;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Extensions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Security;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using JalveBex.Core.Office365.Extensions;
 
namespace JalveBex.Core.Office365.Features.Sharepoint;

public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
{
    /// <summary>
    /// Success is true only when the change was applied and the resulting container passes
    /// IsExists, or when the action is None. Any exception that does not call for interrupting the
    /// task is logged, recorded against the drive item id and returned as a false result.
    /// </summary>
    private async Task<ResultBackupDriveItem> ExecuteDriveFolderActionAsync(
        Microsoft.Graph.Drive drive,
        ISharePointCloudTask cloudTask,
        DetailsBackupDriveItem decoratedDriveItem,
        ICollection<ProtectedObjectDetails> protectedContainers,
        string privateChannelName)
    {
        // Stays false unless a branch completes, so a RemoveContainerAsync call that returns false
        // gives a failed result without throwing.
        var result = false;

        try
        {
            // A null or empty channel name counts as a public channel.
            var channelType = string.IsNullOrEmpty(privateChannelName)
                ? "Public"
                : "Private";

            // Only the Move/Rename and Add branches serialize this to JSON for CreateContainer;
            // Delete and Undelete ignore it.
            Dictionary<string, object> metadata = new()
            {
                ["webUrl"] = decoratedDriveItem.DriveItem.WebUrl!,
                ["channelType"] = channelType
            };

            // For example, a channel named "Design" gives a JSON object with webUrl, channelType
            // "Private" and channel "Design"; public channels have only the first two keys.
            if (!string.IsNullOrEmpty(privateChannelName))
            {
                metadata.Add("channel", privateChannelName);
            }
            
            switch (decoratedDriveItem.Action)
            {
                // Move and rename share one path: the old container is removed, then the item is
                // tied to a new or reused container under its parent.
                case Office365ChangeType.Move:
                case Office365ChangeType.Rename:
                {
                    if (decoratedDriveItem.LastVersion == null)
                    {
                        throw new InvalidOperationException("Missing LastVersion");
                    }
                    
                    // Nothing else changes unless this removal reports success.
                    var remove = await _featureHelper
                        .RemoveContainerAsync(cloudTask, decoratedDriveItem.LastVersion);

                    if (remove)
                    {
                        // The old entry leaves the collection before the replacement is added, so
                        // the two never sit in it together.
                        protectedContainers.Remove(decoratedDriveItem.LastVersion);

                        if (decoratedDriveItem.Parent == null)
                        {
                            throw new InvalidOperationException("Missing Parent");
                        }
                        
                        // SingleOrDefault throws if several entries share the parent's EntityId;
                        // the catch below turns that into a failed result.
                        var details = protectedContainers
                            .SingleOrDefault(x => x.EntityId == decoratedDriveItem.Parent.EntityId);

                        // If the parent's entry is flagged Deleted, that entry's Guid is updated
                        // to state Other with this item's id and becomes LastVersion, instead of
                        // creating a container.
                        if (details is { Deleted: true })
                        {
                            decoratedDriveItem.LastVersion = await _featureHelper
                                .UpdateContainerAsync(
                                    cloudTask,
                                    details.Guid,
                                    ContainerState.Other,
                                    decoratedDriveItem.DriveItem.Id);
                        }
                        else
                        {
                            var lastModifiedDateTime = decoratedDriveItem.DriveItem.LastModifiedDateTime
                                                       ?? throw new InvalidOperationException(
                                                           "Missing LastModifiedDateTime");
                            var timestamp = lastModifiedDateTime;

                            // The new offset is zero; the epoch milliseconds passed on are the
                            // same instant as the original value.
                            var utc = new DateTimeOffset(timestamp.UtcDateTime);

                            // A null from CreateContainer becomes an exception here, which the
                            // catch records as an error for this item.
                            decoratedDriveItem.LastVersion =
                                await _featureHelper.CreateContainer(
                                        cloudTask,
                                        decoratedDriveItem.Parent,
                                        decoratedDriveItem.DriveItem.Name!,
                                        utc.ToUnixTimeMilliseconds(),
                                        DocumentLibraryDirectory,
                                        decoratedDriveItem.DriveItem.Id!,
                                        JsonConvert.SerializeObject(metadata))
                                    ?? throw new InvalidOperationException("Can't create container");
                        }

                        // The new container is added and counted as success only if IsExists
                        // accepts it.
                        if (IsExists(decoratedDriveItem.LastVersion))
                        {
                            protectedContainers.Add(decoratedDriveItem.LastVersion);

                            result = true;
                        }
                    }

                    break;
                }
                // The folder's entry is kept and flagged Deleted rather than dropped, and every
                // entry at or beneath its path is flagged too.
                case Office365ChangeType.Delete:
                {
                    if (decoratedDriveItem.LastVersion == null)
                    {
                        throw new InvalidOperationException("Missing LastVersion");
                    }
                    
                    var remove = await _featureHelper
                        .RemoveContainerAsync(cloudTask, decoratedDriveItem.LastVersion);

                    if (remove)
                    {
                        protectedContainers.Remove(decoratedDriveItem.LastVersion);

                        // The same object goes back into the collection with Deleted set.
                        decoratedDriveItem.LastVersion.Deleted = true;
                        protectedContainers.Add(decoratedDriveItem.LastVersion);

                        // For Path "/Docs" and Name "A" this is "/Docs/A". Entries with Path
                        // "/Docs/A" or "/Docs/A/B" match. "/Docs/AB" does not, because of the
                        // trailing "/" in the prefix test.
                        var path = $"{decoratedDriveItem.LastVersion.Path}/{decoratedDriveItem.LastVersion.Name}";

                        foreach (var i in protectedContainers)
                        {
                            if (i.Path != null && (i.Path == path || i.Path.StartsWith(path + "/")))
                            {
                                // Only a property of each entry changes, not the collection, so
                                // enumerating it in this loop is allowed.
                                i.Deleted = true;

                                _featureHelper.Logger.Information(
                                    "{DriveItemType} '{Name}', path '{Path}', action '{Action}' status 'succeeded'",
                                    DriveItemType.Folder,
                                    i.Name,
                                    i.Path,
                                    Office365ChangeType.Delete);
                            }
                        }

                        result = true;
                    }

                    break;
                }
                // This proceeds only if LastVersion is currently in protectedContainers. Otherwise
                // Remove returns false and the result stays false.
                case Office365ChangeType.Undelete:
                {
                    if (decoratedDriveItem.LastVersion == null)
                    {
                        throw new InvalidOperationException("Missing LastVersion");
                    }

                    var isRemoved = protectedContainers.Remove(decoratedDriveItem.LastVersion);

                    if (isRemoved)
                    {
                        // The existing container is reused by its Guid, set to state Other and
                        // linked to the current drive item id.
                        decoratedDriveItem.LastVersion = await _featureHelper
                            .UpdateContainerAsync(
                                cloudTask,
                                decoratedDriveItem.LastVersion.Guid,
                                ContainerState.Other,
                                decoratedDriveItem.DriveItem.Id);
                        
                        if (IsExists(decoratedDriveItem.LastVersion))
                        {
                            protectedContainers.Add(decoratedDriveItem.LastVersion);

                            result = true;
                        }
                    }

                    break;
                }
                // A new container is created under the parent. A missing parent or modification
                // time throws, and the catch turns that into a failed result.
                case Office365ChangeType.Add:
                {
                    var lastModifiedDateTime = decoratedDriveItem.DriveItem.LastModifiedDateTime
                                               ?? throw new InvalidOperationException(
                                                   "Missing LastModifiedDateTime");
                    var timestamp = lastModifiedDateTime;
                    var utc = new DateTimeOffset(timestamp.UtcDateTime);
                    
                    decoratedDriveItem.LastVersion = await _featureHelper
                                                         .CreateContainer(
                                                             cloudTask,
                                                             decoratedDriveItem.Parent
                                                             ?? throw new InvalidOperationException(
                                                                 "Missing parent"),
                                                             decoratedDriveItem.DriveItem.Name!,
                                                             utc.ToUnixTimeMilliseconds(),
                                                             DocumentLibraryDirectory,
                                                             decoratedDriveItem.DriveItem.Id!,
                                                             JsonConvert.SerializeObject(metadata));

                    if (IsExists(decoratedDriveItem.LastVersion))
                    {
                        protectedContainers.Add(decoratedDriveItem.LastVersion);

                        result = true;
                    }

                    break;
                }
                // An unchanged folder adds one to the total and returns success at once, so the
                // succeed counter below is not touched for it.
                case Office365ChangeType.None:
                {
                    _featureHelper.SetProgress(cloudTask, progress: new Counter(total: 1));
                    return new ResultBackupDriveItem(drive, decoratedDriveItem.DriveItem, decoratedDriveItem.Action, true);
                }
            }

            // The succeed counter moves only for applied changes; failures add nothing here.
            if (result)
            {
                _featureHelper.SetProgress(cloudTask, progress: new Counter(succeed: 1));
            }

            return new ResultBackupDriveItem(
                drive,
                decoratedDriveItem.DriveItem,
                decoratedDriveItem.Action,
                result);
        }
        catch (Exception ex)
        {
            // Exceptions that should stop the whole task are rethrown instead of being recorded
            // against this one item.
            if (TaskStateHandler.ShouldInterruptTask(ex)) throw;

            _featureHelper.Logger.Error(
                ex,
                "{FeatureName} --- {MethodName} has thrown an exception",
                nameof(DocumentLibraryBackupFeature),
                nameof(ExecuteDriveFolderActionAsync));

            // The error is keyed by the drive item id, which is assumed non-null here.
            _featureHelper.ErrorHandler.SetError(decoratedDriveItem.DriveItem.Id!, ex);

            return new ResultBackupDriveItem(
                drive,
                decoratedDriveItem.DriveItem,
                decoratedDriveItem.Action,
                false);
        }
    }
    
    /// <summary>
    /// Results are yielded lazily, so no Graph call runs until the caller starts enumerating.
    /// </summary>
    private async IAsyncEnumerable<DriveItem> GetIncrementalChangesAsync(string siteId, string driveId, string? parentFolderId = null, SynchronizationToken? synchronizationToken = null,  CancellationToken? token = null)
    {
        _featureHelper.Logger.Debug("Method: {@MethodName}", nameof(GetIncrementalChangesAsync));
        
        HashSet<string> oneNoteFolders = [];
        List<Option> options = [];
        HashSet<string> uniqueHashSet = [];

        // The token is used only when it is set and IsTokenValidAsync accepts it. Otherwise
        // options stays empty and the root is listed without it.
        if (synchronizationToken is { IsSet: true } && await IsTokenValidAsync(siteId, driveId, synchronizationToken))
        {
            ArgumentNullException.ThrowIfNull(driveId);
            // This overwrites any token stored earlier for the same drive.
            SynchronizationTokens[driveId] = synchronizationToken;

            var queryOption = GetQueryOption(synchronizationToken, WellKnownDriveName.SharePoint);
        
            if (queryOption != null)
            {
                options.Add(queryOption);
            }
        }

        // A given folder id lists that folder's children only, and the token's query option is not
        // applied to this listing.
        if (!string.IsNullOrEmpty(parentFolderId))
        {
            var driveChildren = _documentLibraryFeatureHelper
                .GetDriveChildrenAsync(_graphClient, siteId, driveId, parentFolderId);
                
            // await using disposes the inner enumerator even if the consumer stops early.
            await using var driveEnumerator = driveChildren.GetAsyncEnumerator();
            while (await driveEnumerator.MoveNextAsync())
            {
                yield return driveEnumerator.Current;
            }
        }
        else
        {
            // The root listing receives the options, which may carry the token's query option.
            var enumeratorTask = GetDriveRootChildrenAsync(siteId, driveId, options);
                
            await using var driveEnumerator = enumeratorTask.GetAsyncEnumerator();
            while (await driveEnumerator.MoveNextAsync())
            {
                yield return driveEnumerator.Current;
            }
        }
    }
}
