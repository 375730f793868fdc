/*
 * Restores stored archive mailbox folders and messages into an Exchange archive through EWS.
 * ExecuteTaskAsync sorts the selection into folders and single messages, can build a target folder
 * path under the archive root, and then recreates the source folders with parents before children.
 * That pass yields a map from each source container Guid to its destination folder. Messages,
 * taken either from the selection or from the selected folders, are checked against message ids
 * already in the destination folder, so existing ones are counted and skipped. The remaining
 * messages are read from the stage provider and uploaded one at a time, with retries.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Serilog;
using System.Collections.ObjectModel;

namespace JalveBex.Core.Office365.Features.ArchiveMailbox;
using JalveBex.Core.Infrastructure.Extensions;

public class ArchiveMailboxRestore
{
    /// <summary>
    /// EWS access to the destination archive: finding, listing and creating folders, listing
    /// message ids, and uploading or deleting messages.
    /// </summary>
    private readonly IEWSProvider _ewsProvider;
    /// <summary>
    /// Lists a protected container's children and patches a protected object with the id of its
    /// restored copy.
    /// </summary>
    private readonly IPublicCloudRestService _cloudRestService;
    private readonly FeatureHelper _featureHelper;
    /// <summary>
    /// Provides the stored message bytes, read by parent Guid and version Guid.
    /// </summary>
    private readonly IStageProvider _stageProvider;

    public ArchiveMailboxRestore(IEWSProvider ewsProvider, IPublicCloudRestService cloudRestService, FeatureHelper featureHelper, IStageProvider stageProvider)
    {
        _ewsProvider = ewsProvider;
        _cloudRestService = cloudRestService;
        _featureHelper = featureHelper;
        _stageProvider = stageProvider;
    }

    public async Task ExecuteTaskAsync(IUserCloudTask cloudTask)
    {
        var shouldRestoreDeletedObjects = _featureHelper.ShouldRestoreDeletedObjects(cloudTask);

        // A null IncludeInRestore becomes an empty collection, so the partitioning below never
        // receives null.
        var includeObjectsInRestore = new ReadOnlyCollection<string>(cloudTask.Options.IncludeInRestore ?? []);
        var pointInTime = cloudTask.Options.PointInTime;

        var pathToRestore = OfficeCloudTaskPath.GetPathToRestore(cloudTask);
        // Folder selections drive the per-folder pass near the end of this method, and
        // single-email selections drive the direct message pass.
        var (emailsFoldersToRestore, emailsToRestore) = await _featureHelper.PartitionIncludeObjectsInRestoreByTypeAsync(includeObjectsInRestore, cloudTask, pointInTime);

        List<DetailsRestoreObject> sourceFolders = await _featureHelper
            .GetSourceContainersAsync(emailsFoldersToRestore, emailsToRestore, cloudTask, shouldRestoreDeletedObjects, "archive", !string.IsNullOrEmpty(pathToRestore), ProtectedObjectType.Archive)
            .ToListAsync(cloudTask.CancellationSource.Token);

        // Hm...why do we have duplicates in the first place? :/
        var distinctSourceContainers = sourceFolders.DistinctBy(item => item.Container.Guid).ToList();
        
        // The container total is set after deduplication, so a container listed twice is only
        // counted once.
        _featureHelper.SetProgress(cloudTask, null, null, distinctSourceContainers.Count);

        // A whitespace-only path counts as no path. Otherwise the folder chain is found or created
        // first, and it becomes the root under which RestoreSourceContainersAsync places the
        // top-level folders.
        var folderPathToRestore = string.IsNullOrWhiteSpace(pathToRestore) ? null : await RestorePathIfRequiredAsync(cloudTask, pathToRestore);

        if (cloudTask.IsDestinationExternalEmailSpecified)
        {
            _featureHelper.Logger.Information("Source account: {Source}", cloudTask.UserEmail);
            _featureHelper.Logger.Information("Destination account: {UserDestination}", cloudTask.DestinationExternalEmail);
        }

        // RestoreSourceContainersAsync is lazy, so it is fully run here before any message needs
        // the map. Its keys are container Guids, which DistinctBy has already made unique, so
        // ToDictionaryAsync does not see a duplicate key.
        var restoredSourceContainers = await RestoreSourceContainersAsync(distinctSourceContainers, cloudTask, folderPathToRestore).ToDictionaryAsync(kvp => kvp.Key, kvp => kvp.Value, cancellationToken: cloudTask.CancellationSource.Token);

        if (emailsToRestore.Values.Any())
        {
            // There are three cases for the ids already in the destination. With a target path,
            // list that folder. With no external destination id, look up the stored ids in chunks
            // of 20. Otherwise there is nothing to compare against.
            var messageIds = folderPathToRestore != null
                ? await _ewsProvider.GetMessageIdsAsync(folderPathToRestore.Id.UniqueId).ToListAsync(cloudTask.CancellationSource.Token)
                : string.IsNullOrEmpty(cloudTask.Options?.DestinationExternalSourceId)
                    ? await emailsToRestore.Values
                        .Select(c => new ItemId(c.NewExternalSourceId ?? c.ExternalSourceId))
                        .ToAsyncEnumerable()
                        .Buffer(20)
                        .SelectMany(chunk => _ewsProvider.BatchGetMessageIds(chunk.ToList()))
                        .ToListAsync(cloudTask.CancellationSource.Token)
                    : [];

            // ToListAsync drives the lazy restore pipeline. The per-message results are not used
            // here.
            await RestoreSourceMessagesAsync(messageIds, emailsToRestore.Values.ToList(), restoredSourceContainers, cloudTask, folderPathToRestore).ToListAsync(cloudTask.CancellationSource.Token);
        }

        if (emailsFoldersToRestore.Values.Any())
        {
            // Only containers flagged ToRestore have their message children restored. Folders that
            // were only created for the hierarchy are skipped.
            foreach (var container in distinctSourceContainers.Where(c => c.ToRestore))
            {
                var itemsToRestore = await _cloudRestService
                    .GetProtectedObjectsChildrenAsync(container.Container.Guid, shouldRestoreDeletedObjects, FilterObjects.ExcludeFolders, cloudTask.CancellationSource.Token)
                    .Where(item => item.Type == ProtectedObjectType.Message)
                    .Select(item => new ProtectedObjectVersionListRecord(item, container.Container))
                    .ToListAsync(cloudTask.CancellationSource.Token);

                // If the container has no entry in the map, for example because creating it
                // failed, its stored ExternalSourceId is used as the folder to check for existing
                // messages.
                var containerId = restoredSourceContainers.TryGetValue(container.Container.Guid, out var namedFolder) ? namedFolder.Id.UniqueId : container.Container.ExternalSourceId;
                var messageIds = await _ewsProvider.GetMessageIdsAsync(containerId).ToListAsync(cloudTask.CancellationSource.Token);

                await RestoreSourceMessagesAsync(messageIds, itemsToRestore, restoredSourceContainers, cloudTask, folderPathToRestore).ToListAsync(cloudTask.CancellationSource.Token);
            }
        }
    }

    /// <summary>
    /// Walks the path one segment at a time, starting at the archive root, and reuses or creates
    /// each folder. For "Projects/2020", it finds or creates "Projects" under the root and then
    /// "2020" under it, and returns "2020". A path made only of slashes has no segments, so the
    /// seed's null folder is returned.
    /// </summary>
    private async Task<Folder?> RestorePathIfRequiredAsync(IUserCloudTask cloudTask, string path)
    {
        var targetRootId = await _ewsProvider.GetArchiveRootIdAsync();

        var (_, parent) = await path.Split("/", StringSplitOptions.RemoveEmptyEntries)
            .ToAsyncEnumerable()
            .AggregateAwaitAsync((ParentId: targetRootId, Parent: default(Folder)), async (data, pathDirectory) =>
            {
                // Names are compared case-insensitively, so "projects" reuses an existing
                // "Projects".
                var folderExist = await _ewsProvider.GetChildrenFoldersAsync(data.ParentId)
                    .FirstOrDefaultAsync(child => pathDirectory.Equals(child.DisplayName, StringComparison.InvariantCultureIgnoreCase));

                folderExist ??= await _ewsProvider.CreateFolderAsync(data.ParentId, pathDirectory);

                // CreateFolderAsync returning null stops the whole task here instead of nesting
                // the later segments somewhere else.
                if (folderExist == null)
                    throw new InvalidOperationException("Agent could not restore path");

                return (folderExist.Id.UniqueId, folderExist);
            }, cloudTask.CancellationSource.Token);

        return parent;
    }

    /// <summary>
    /// Creates or reuses a destination folder for each source container and yields container Guid
    /// to folder for the ones that succeed. Failed containers are recorded in the error handler and
    /// are not yielded.
    /// </summary>
    private async IAsyncEnumerable<KeyValuePair<string, Folder>> RestoreSourceContainersAsync(IReadOnlyCollection<DetailsRestoreObject> sourceContainers, IUserCloudTask cloudTask, Folder? entryPoint)
    {
        // Maps a source container Guid to its destination folder id. A null value marks a folder
        // that could not be created, and its children are then skipped.
        var messageParentGuidMapping = new Dictionary<string, string>();

        // root folders always are created for parent
        var rootFolderId = await GetRootFolderId(entryPoint);

        // Sorting the folders to maintain hierarchy
        // The EWS does not see nested folders :/
        var orderedByDepthContainers = sourceContainers
            .OrderBy(c =>
            {
                // A container with a null or empty Path throws here, while the ordering is being
                // enumerated, and this ends the whole restore.
                ArgumentException.ThrowIfNullOrEmpty(c.Container.Path);
                // Depth is the number of '/' characters. "Inbox/Projects" has depth 1 and sorts
                // after "Inbox" at depth 0.
                return c.Container.Path.Count(separator => separator == "/"[0]);
            })
            .ThenBy(c => c.Container.Path)
            .ThenBy(c => c.Container.Name)
            .GroupBy(c => c.Container.ParentGuid ?? throw new InvalidOperationException("Missing email ParentGuid"));

        // GroupBy keeps groups in the order their keys first appear. Because of the depth
        // ordering, a parent is always created and mapped before the group of its children is
        // reached.
        foreach (var folderGroup in orderedByDepthContainers)
        {
            // A parent that is mapped to a null or blank id failed to be created, so its whole
            // group of children is skipped and not yielded.
            if (messageParentGuidMapping.TryGetValue(folderGroup.Key, out var parent))
            {
                if (string.IsNullOrWhiteSpace(parent))
                    continue;

                messageParentGuidMapping[folderGroup.Key] = parent;
            }
            else
            {
                // A parent that is not among the restored containers is mapped to the root, so its
                // children land directly under the entry point or the archive root.
                messageParentGuidMapping[folderGroup.Key] = rootFolderId;
            }

            // Existing children are loaded once per parent and keyed by display name ignoring
            // case, to match the lookup below.
            var childrenOfMessageParent = await _ewsProvider.GetChildrenFoldersAsync(messageParentGuidMapping[folderGroup.Key] ?? throw new InvalidOperationException("Missing parent folder id"))
                .ToDictionaryAsync(g => g.DisplayName, g => g, StringComparer.InvariantCultureIgnoreCase, cancellationToken: cloudTask.CancellationSource.Token);

            foreach (var currentFolder in folderGroup)
            {
                // This comparison ignores case, like the lookup dictionary above.
                var existsFolder = childrenOfMessageParent.Select(c => c.Value).FirstOrDefault(item => currentFolder.Container.Name.Equals(item.DisplayName, StringComparison.InvariantCultureIgnoreCase));

                // A folder that already exists is reused and counted in the last counter slot, not
                // in the created slot.
                if (existsFolder != null)
                    _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(null, null, null, null, 1));
                else
                {
                    try
                    {
                        existsFolder ??= await _ewsProvider.CreateFolderAsync(messageParentGuidMapping[folderGroup.Key] ?? throw new InvalidOperationException("Missing parent folder id"), currentFolder.Container.Name);
                        if (existsFolder != null)
                        {
                            _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(null, 1, null, null, null));
                            _featureHelper.Logger.Debug("{@ItemType} '{@VersionGuid}', action '{@Action}', status 'completed'", DriveItemType.Folder, currentFolder.Container.Guid, Office365ChangeType.Restore);
                        }
                    }
                    catch (Exception e)
                    {
                        _featureHelper.Logger.Error(e, "Could not restore the container '{@Name}'", currentFolder.Container.Name);
                        _featureHelper.ErrorHandler.SetError(currentFolder.Container.Guid, e);
                    }
                }

                // The id is recorded even when it is null. A later group keyed by this Guid then
                // sees the null and is skipped.
                messageParentGuidMapping[currentFolder.Container.Guid] = existsFolder?.Id.UniqueId;

                if (existsFolder == null)
                    continue;

                yield return new KeyValuePair<string, Folder>(currentFolder.Container.Guid, existsFolder);
            }
        }
    }

    /// <summary>
    /// The target path's last folder, if there is one, takes the place of the archive root.
    /// </summary>
    private async Task<string> GetRootFolderId(Folder? entryPoint)
    {
        if (entryPoint != null)
            return entryPoint.Id.UniqueId;

        return await _ewsProvider.GetArchiveRootIdAsync();
    }

    /// <summary>
    /// The message total is set as soon as this is called. The matching, metadata parsing and
    /// uploads only run when the caller enumerates the result.
    /// </summary>
    private IAsyncEnumerable<ResultRestoreMessage> RestoreSourceMessagesAsync(IReadOnlyCollection<string> cloudItemIds, IReadOnlyCollection<ProtectedObjectVersionListRecord> sourceMessages, IReadOnlyDictionary<string, Folder> restoredSourceContainers, IUserCloudTask cloudTask, Folder? entryPoint)
    {
        _featureHelper.SetProgress(cloudTask, null, sourceMessages.Count());

        // Messages are handled in chunks of 25 keyed by Guid. A Guid repeated within one chunk
        // makes ToDictionary throw.
        return sourceMessages
            .Buffer(25)
            .Select(items => items.ToDictionary(kvp => kvp.Guid, kvp => kvp))
            .SelectMany(messages => messages.Values
                .Select(item =>
                {
                    var externalSourceId = item.NewExternalSourceId ?? item.ExternalSourceId;

                    // A message whose stored or new external id is already present in the
                    // destination is counted in the third slot and dropped by the null filter
                    // below.
                    if (cloudItemIds.Any(id => id == externalSourceId))
                    {
                        _featureHelper.SetProgress(cloudTask, null, null, null, new Counter(null, null, 1, null, null));

                        return null;
                    }

                    string? calendarMethod = null;

                    if (item.Metadata != null)
                    {
                        // Calendar metadata selects the EWS upload method. Items without metadata
                        // keep a null method and are uploaded as plain email.
                        var metadata = item.Metadata?.Value ?? throw new InvalidOperationException("Missing metadata");
                        var emailMetadata = JsonConvert.DeserializeObject<EmailMetadata>(metadata);

                        // A blank method becomes null. Like items with no metadata at all, it
                        // goes to `RestoreEmail` by default.
                        calendarMethod = string.IsNullOrWhiteSpace(emailMetadata?.Calendar.Method) ? null : emailMetadata.Calendar.Method;
                    }

                    // The default target is the entry point. It is replaced by the restored folder
                    // of the message's own directory when one exists.
                    var exchangePath = entryPoint?.Id.UniqueId;
                    if (restoredSourceContainers.TryGetValue(item.Directory?.Guid ?? throw new InvalidOperationException("Missing directory guid"), out var exchangeResponse))
                        exchangePath = exchangeResponse.Id.UniqueId;

                    // If there is neither an entry point nor a restored directory folder, this
                    // throws and stops the enumeration for all remaining messages.
                    return new DetailsRestoreMessage(item, exchangePath ?? throw new InvalidOperationException("Missing mail folder id"), calendarMethod);
                })
                .Where(i => i != null))
            .ToAsyncEnumerable()
            .SelectAwait(async item => await RestoreMessage(cloudTask, item!, entryPoint));
    }

    /// <summary>
    /// Uploads one message and retries after a server-busy back-off or a meeting-type mismatch. It
    /// returns whether the upload and its follow-up steps completed.
    /// </summary>
    private async Task<ResultRestoreMessage> RestoreMessage(IUserCloudTask cloudTask, DetailsRestoreMessage messageToRestore, Folder? entryPoint)
    {
        string? newMessageId = null;
        var restored = false;
        // Set to false on every path that should end the loop. A continue in a do-while jumps to
        // this condition, so it only repeats while the flag is still true.
        var processMessageAgain = true;

        do
        {
            try
            {
                var mailFolderId = new FolderId(messageToRestore.MailFolderId);
                // The stage stream is keyed by the protected object's parent Guid and the version
                // Guid. The finally block below releases it on every attempt, including failed
                // ones.
                var stream = await _stageProvider.GetReadStreamAsync(new GuidStreamParameters(messageToRestore.LastVersion.ParentGuid!, messageToRestore.LastVersion.Guid), cloudTask.CancellationSource.Token);

                await using (stream)
                {
                    var fileSize = stream.Length;
                    await using var ms = new MemoryStream();
                    await stream.CopyToAsync(ms);

                    // The whole message is buffered in memory, because the EWS upload calls take a
                    // byte array.
                    var messageBytes = ms.ToArray();

                    // EventMessage is a specialized version of the Message resource, and only these 3 subtypes are supported.
                    newMessageId = messageToRestore.MessageCalendarMethod switch
                    {
                        "MeetingRequest" => _ewsProvider.RestoreMeetingRequest(mailFolderId, messageToRestore.LastVersion.Guid, messageBytes),
                        "MeetingCancellation" => _ewsProvider.RestoreMeetingCancellation(mailFolderId, messageToRestore.LastVersion.Guid, messageBytes),
                        "MeetingResponse" => _ewsProvider.RestoreMeetingResponse(mailFolderId, messageToRestore.LastVersion.Guid, messageBytes),
                        "EmailMessage" or null => _ewsProvider.RestoreEmail(mailFolderId, messageToRestore.LastVersion.Guid, messageBytes),
                        _ => null
                    };

                    // A null or empty id means that no switch arm matched or that the upload
                    // returned no id, so nothing is counted as restored.
                    if (!string.IsNullOrEmpty(newMessageId))
                    {
                        // Main-folder messages have its already restored folder id in source
                        if (entryPoint == null && string.IsNullOrEmpty(cloudTask.Options.DestinationExternalSourceId))
                        {
                            // This only runs when the message went to its original location,
                            // meaning there is no target path and no external destination. The new
                            // id is stored as NewExternalSourceId, which the id lookups above read
                            // before ExternalSourceId when checking for existing messages.
                            var body = new ProtectedObjectsPatchRequest { NewExternalSourceId = newMessageId };
                            await _cloudRestService.UpdateProtectedObjectAsync(messageToRestore.LastVersion.ParentGuid!, body, cloudTask.CancellationSource.Token);
                        }

                        restored = true;
                        // The file size and the first counter slot are only updated after the
                        // upload and any patch have succeeded.
                        _featureHelper.SetProgress(cloudTask, fileSize, null, null, new Counter(1, null, null, null, null));
                        _featureHelper.Logger.Debug("Item '{VersionGuid}', action '{Action}', status completed", messageToRestore.LastVersion.Guid, Office365ChangeType.Restore);
                    }
                    else
                    {
                        _featureHelper.Logger.Error("An unknown message calendar method: {@MessageGuid} for message {MessageMethod}", messageToRestore.LastVersion.Guid, messageToRestore.MessageCalendarMethod);
                    }

                    processMessageAgain = false;
                }
            }
            catch (Exception e)
            {
                // Cancellation-type exceptions end the whole task. The finally block still
                // releases the stream.
                if (TaskStateHandler.ShouldInterruptTask(e))
                {
                    throw;
                }

                // Server-busy errors wait the back-off the server asks for and then go around the
                // loop again, because processMessageAgain is still true.
                if (e.InnerException is ServerBusyException busyException)
                {
                    _featureHelper.Logger.Error("The server cannot service this request right now. Agent will try again later in {Time} milliseconds", busyException.BackOffMilliseconds);

                    await Task.Delay(TimeSpan.FromMilliseconds(busyException.BackOffMilliseconds));

                    continue;
                }

                if (e.InnerException is ServiceLocalException se)
                {
                    if (se.Message.Contains("(MeetingRequest)"))
                    {
                        messageToRestore.MessageCalendarMethod = "#microsoft.graph.eventMessage";
                        continue;
                    }

                    if (se.Message.Contains("(MeetingResponse)"))
                    {
                        messageToRestore.MessageCalendarMethod = "reply";
                        continue;
                    }

                    if (se.Message.Contains("(MeetingCancellation)"))
                    {
                        messageToRestore.MessageCalendarMethod = "cancel";
                        continue;
                    }
                }

                // Any other failure ends the retries for this message and is recorded against its
                // version Guid.
                processMessageAgain = false;

                _featureHelper.Logger.ErrorWithSource(e, "has thrown an exception", nameof(ArchiveMailboxRestore));
                _featureHelper.ErrorHandler.SetError(messageToRestore.LastVersion.Guid, e);

                // A message is cleaned up only when the upload produced an id but a later step
                // failed, for example the patch request. If nothing was uploaded, or everything
                // finished, there is nothing to delete.
                if (restored || string.IsNullOrEmpty(newMessageId))
                    continue;

                try
                {
                    // This removes the uploaded copy so that a message which failed overall does
                    // not stay in the destination. A failed delete is only logged.
                    await _ewsProvider.DeleteMessageAsync(newMessageId);
                }
                catch (Exception exc)
                {
                    _featureHelper.Logger.ErrorWithSource(exc, "can't cleanup", nameof(ArchiveMailboxRestore));
                }
            }
            finally
            {
                _stageProvider.FinishWithStream(messageToRestore.LastVersion.Guid);
            }
        }
        while (processMessageAgain);

        // The result carries the calendar method as it stands after any retries, together with the
        // restored flag.
        return new ResultRestoreMessage(messageToRestore.LastVersion, messageToRestore.MailFolderId, messageToRestore.MessageCalendarMethod, restored);
    }
}
