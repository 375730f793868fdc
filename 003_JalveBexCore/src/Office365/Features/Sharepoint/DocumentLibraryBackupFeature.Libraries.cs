/*
 * Backs up the document libraries of one SharePoint site as a delta-driven pipeline. For each
 * library (drive), it lists the changes since a stored token, or everything when there is no token
 * or a full backup is forced, and adds the items that earlier runs failed to back up. Each item is
 * matched against the protected records to choose an action, and for files the metadata is sent,
 * the content staged and the saved versions confirmed. The failed and recovered items are then
 * reported. The per-drive tokens collected in SynchronizationTokens while listing are sent back to
 * the task at the end, even when the run fails part-way.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Streams;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;
using Site = Microsoft.Graph.Site;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
  public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
  {
    /// <summary>
    /// GetToken takes the text after this marker in a paging or delta link as the token.
    /// </summary>
    private const string TokenParameterName = "token=";
    /// <summary>
    /// Keys under which a delta page carries its links in AdditionalData. The final page's delta
    /// link gives the token for the next run, and a next link gives the token for a page not yet
    /// read.
    /// </summary>
    private const string DeltaLink          = "@odata.deltaLink";
    private const string NextLink           = "@odata.nextLink";

    private readonly IDriveItemProvider                                      _driveItemProvider;
    private readonly ISharePointProvider _sharePointProvider;

    private IStageProvider StageProvider { get; }

    public DocumentLibraryBackupFeature(IDriveItemProvider driveItemProvider, 
      GraphServiceClient graphClient, ISharePointProvider sharePointProvider, IPublicCloudRestService cloudRestService,
      IStageProvider stageProvider,
      FeatureHelper featureHelper, DocumentLibraryFeatureHelper documentLibraryFeatureHelper)
    {
      // SaveFileToFileSystem and GetDriveItemContentStream use the Graph client to read content,
      // and the decision, metadata and confirmation steps use the cloud REST service.
      _driveItemProvider = driveItemProvider;
      _graphClient       = graphClient;
      _sharePointProvider = sharePointProvider;
      _cloudRestService   = cloudRestService;
      StageProvider = stageProvider;

      _featureHelper = featureHelper;
      _documentLibraryFeatureHelper = documentLibraryFeatureHelper;
    }

    /// <summary>
    /// Path of the container of the document libraries: the path and name of the container it sits in.
    /// </summary>
    private string RootPath { get; set; }

    /// <summary>
    /// Name of the container of the document libraries, and the type of its containers (libraries
    /// and folders).
    /// </summary>
    private string FeatureName { get; } = "documentlibraries";

    private ProtectedObjectType DocumentLibraryDirectory { get; } = ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY;

    #region SynchronizationToken

    /// <summary>
    /// The token of each drive: the one the listing started from, then the last one the delta listing gave.
    /// </summary>
    private ConcurrentDictionary<string, SynchronizationToken> SynchronizationTokens { get; } = new();

    /// <summary>
    /// Holds nothing to release and returns an already completed ValueTask.
    /// </summary>
    public ValueTask DisposeAsync()
    {
      return new ValueTask(Task.CompletedTask);
    }
    /// <summary>
    /// Key form of a drive's token among the task's optional properties. It is the same prefix plus
    /// id that BackupDocumentLibrariesAsync writes and LoadSynchronizationTokens parses back.
    /// </summary>
    private string GlobalSynchronizationTokenKey(string externalSourceId) =>
      OptionalPropertiesNames.GlobalSynchronizationToken + externalSourceId;

    #endregion

    #region BackupObjects

    internal async Task BackupDocumentLibrariesAsync(HttpMessageHandler httpMessageHandler, Site site, ISharePointCloudTask cloudTask, ProtectedObjectDetails restoredSharePointContainer)
    { 
      // Created outside the try so that the finally block can send whatever tokens were collected.
      // If the run fails before the drives are processed, it stays empty and nothing is sent.
      var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
      try
      {
        var unprotectedBackupObjects = await LoadUnprotectedObjectsAsync();
        if (unprotectedBackupObjects.Any())
        {
          _featureHelper.Logger.Information("The JalveBex has {Count} to backup from last backup document libraries", unprotectedBackupObjects.Count);
        }

        // Example: Path "/sites/a/" with Name "x" gives "/sites/a/x". A null Path gives "/x".
        RootPath = $"{restoredSharePointContainer.Path?.TrimEnd('/')}/{restoredSharePointContainer.Name}";
        var protectedContainers = await PrepareProtectedContainersList(cloudTask, restoredSharePointContainer);

        // A forced full backup ignores every stored token, so each drive is listed from the start.
        var sourceSynchronizationTokens = cloudTask.Options.ForceFullBackup
          ? new Dictionary<string, SynchronizationToken>()
          : LoadSynchronizationTokens(cloudTask, protectedContainers);

        var drives = (await GetRootDrivesAsync(protectedContainers, cloudTask, site, RootPath)).ToList();

        // The item listing fills SynchronizationTokens as a side effect, so the tokens can only be
        // collected after this call has finished.
        var backupDriveItemsList = await BackupDriveItemsList(httpMessageHandler, cloudTask, restoredSharePointContainer, false, drives,
          sourceSynchronizationTokens, (unprotectedBackupObjects, new Dictionary<string, DriveItem>()), protectedContainers);

        foreach (var drive in drives)
        {
          // The token is the last one the delta listing of the drive gave. It is stored only when
          // set, so a drive whose listing produced no token keeps its previous token unchanged on
          // the server.
          if (SynchronizationTokens.TryGetValue(drive.Id, out var synchronizationToken) && synchronizationToken is { IsSet: true })
          {
            // The key matches GlobalSynchronizationTokenKey, so the next run's
            // LoadSynchronizationTokens finds the token under the drive's id.
            processedSynchronizationTokens[OptionalPropertiesNames.GlobalSynchronizationToken + drive.Id] = synchronizationToken;
          }
        }

        // The second dictionary holds the ids of previously failed items that were backed up this
        // time. Its values are null because only the ids are used.
        var (unprotected, protect) = PartitionDriveItemsByStatus(backupDriveItemsList.ToList(), unprotectedBackupObjects);
        await SendUnprotectedDriveItemAsync(cloudTask, unprotected, protect);
      }
      finally
      {
        // Runs even when partitioning or reporting throws, so the tokens of drives already listed
        // are not lost.
        await SendSynchronizationTokensAsync(processedSynchronizationTokens, cloudTask);
      }
    }

    /// <summary>
    /// Every drive paired with its token and each of its items: the changes since the token (all items
    /// without one) and the items that earlier runs could not back up, folders first.
    /// </summary>
    private async IAsyncEnumerable<(Drive, SynchronizationToken, DriveItem)> GetSourceWithDriveAsync(ISharePointCloudTask cloudTask,
      IEnumerable<Drive> drives, IReadOnlyDictionary<string, SynchronizationToken> sourceSynchronizationTokens,
      IReadOnlyDictionary<string, DriveItem> unprotectedItems)
    {
      foreach (var drive in drives)
      {
        var synchronizationToken = GetGlobalSynchronizationTokenOrEmpty(drive.Id, sourceSynchronizationTokens);
        // Only the failed items whose parent reference points at this drive are retried with it.
        var driveUnprotectedItems = unprotectedItems.Where(i => i.Value.ParentReference?.DriveId == drive.Id)
          .ToDictionary(i => i.Key, i => i.Value);
        // IsDriveFile sorts false before true, and OrderBy is stable, so folders keep their
        // listing order ahead of the files.
        var driveItems           = (await GetSourceAsync(driveUnprotectedItems, cloudTask, drive.Id, synchronizationToken)).OrderBy(c => c.IsDriveFile()).ToList();

        foreach (var driveItem in driveItems)
        {
          yield return (drive, synchronizationToken, driveItem);
        }
      }
    }

    #endregion

    #region Delta

    /// <summary>
    /// The drive's changes since the query's token (everything without one), page by page; the
    /// token of the last page read is kept for the drive. A token the service no longer takes
    /// ("resyncRequired") ends the listing, which then restarts without a token, i.e. a full listing.
    /// </summary>
    private async IAsyncEnumerable<DriveItem> DriveChangesServiceAsync(string siteId, string driveId, List<Option> options,
      [EnumeratorCancellation] CancellationToken token = default)
    {
      // Both sets are shared by the first listing and by the restart below. Items already yielded
      // before a failure are therefore skipped as duplicates when the full listing returns them
      // again.
      var oneNoteFolders = new HashSet<string>();
      var uniqueHashSet = new HashSet<string>();

      // Set by the error callback for any exception the wrapper reports. The callback returns
      // false only for resyncRequired and true for every other error.
      bool isError = false;
      await foreach (var item in AsyncHelper.AsyncEnumerableWithTry(GetIncrementalChangesAsync(options), exception => {
        isError = true;
        if (exception is ServiceException e && e.IsMatch("resyncRequired"))
        {
          _featureHelper.Logger.WarningWithSource(e, "throws exception", nameof(DocumentLibraryBackupFeature), nameof(GetIncrementalChangesAsync));
          return false;
        }
        return true;
      }, token))
      {
        yield return item;
      }

      if (isError)
      {
        // The empty option list sends no token, so the drive is listed from the start.
        await foreach (var item in GetIncrementalChangesAsync(new List<Option>()))
        {
          yield return item;
        }
      }

      async IAsyncEnumerable<DriveItem> GetIncrementalChangesAsync(List<Option> options)
      {
        // Only the first page uses the caller's options (the token). Later pages follow each
        // page's next-page request.
        var delta = await _graphClient.Sites[siteId].Drives[driveId].Root.Delta().Request(options).GetAsync(token);

        foreach (var item in delta.CurrentPage)
        {
          // Need to track OneNote folders since their contents are not individually returned in delta queries
          if (item.Package?.Type == "oneNote")
          {
            oneNoteFolders.Add(item.Id);
            continue;
          }

          // Don't return anything that came from within a OneNote folder, since OneNote ingestion uses the
          // Onenote API to get structured information
          if (item.ParentReference?.Id != null && oneNoteFolders.Contains(item.ParentReference.Id))
          {
            // Descendants are recorded as well, so deeper levels are also hidden. Example:
            // notebook N, section S inside N and page P inside S are all recorded and none is
            // yielded, as long as each parent comes before its children in the listing.
            oneNoteFolders.Add(item.Id);
            continue;
          }

          // The first occurrence of an id wins, and later copies are only logged.
          if (!uniqueHashSet.Add(item.Id))
          {
            _featureHelper.Logger.WarningWithSource("GraphApi returned object more than once: {id}", nameof(DocumentLibraryFeatureHelper), nameof(GetIncrementalChangesAsync), item.Id);
            continue;
          }

          yield return item;
        }

        // PagingCollection exhausted, but more data available
        while (delta?.NextPageRequest != null)
        {
          // Records the skip token of the page just read before asking for the next one, so a
          // failure mid-listing leaves the drive's token pointing at the last page already
          // yielded.
          if (TrySetToken(delta, out var pageToken))
          {
            // Overwriting the entry per page keeps only the newest token for the drive.
            SynchronizationTokens[driveId] = pageToken;
          }

          delta = await delta.NextPageRequest.GetAsync(token);

          foreach (var item in delta.CurrentPage)
          {
            // Need to track OneNote folders since their contents are not individually returned in delta queries
            if (item.Package?.Type == "oneNote")
            {
              oneNoteFolders.Add(item.Id);
              continue;
            }

            // Don't return anything that came from within a OneNote folder, since OneNote ingestion uses the
            // Onenote API to get structured information
            if (item.ParentReference?.Id != null && oneNoteFolders.Contains(item.ParentReference.Id))
            {
              oneNoteFolders.Add(item.Id);
              continue;
            }

            if (!uniqueHashSet.Add(item.Id))
            {
              _featureHelper.Logger.WarningWithSource("GraphApi returned object more than once: {id}", nameof(DocumentLibraryFeatureHelper), nameof(GetIncrementalChangesAsync), item.Id);
              continue;
            }

            yield return item;
          }
        }

        // If we don't have any combination of delta/skip tokens, we finished synchronization with Graph
        if (delta != null && TrySetToken(delta, out var lastToken))
        {
          // TrySetToken prefers a skip token, so a last page that still carries a next link stores
          // that instead of a delta token.
          SynchronizationTokens[driveId] = lastToken;
        }
      }
    }

    #endregion

    /// <summary>
    /// Works out what to do with one listed item by comparing it with its protected record: Add,
    /// Update, Move, Rename, Delete, None, or Unknown when it cannot be placed. The result also
    /// carries the parent record and the last version that later steps store against or remove.
    /// </summary>
    private async Task<DetailsBackupDriveItem> DecorateDriveItemWithActionAsync(ConcurrentQueue<ResultBackupDriveItem> concurrentBackupResult,
      ICollection<ProtectedObjectDetails> protectedObjects, ISharePointCloudTask cloudTask, DriveItem driveItem, Drive drive)
    {
      try
      {
        ProtectedObjectDetails parent;

        var action = Office365ChangeType.None;
        
        ProtectedObjectDetails lastVersion;

        // Get info about item based on ID

        if (driveItem.Root != null)
        {
          // The root of a library hangs under the container named by FeatureName, and its own
          // record is keyed by the drive id.
          parent = protectedObjects
            .FirstOrDefault(protectedObject => protectedObject.Name == FeatureName && !protectedObject.Deleted);
          
          lastVersion = protectedObjects
            .FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == drive?.Id && !protectedObject.Deleted);

          if (drive != null)
          {
            // From here on the root item stands for the library: it takes the drive's name and id,
            // which is why items at the top of a library find their parent through the drive id
            // below.
            driveItem.Name = drive.Name;
            driveItem.Id = drive.Id;
          }

          if (cloudTask.Options.ForceFullBackup)
          {
            // A forced full backup adds every item without looking up a last version, so nothing
            // earlier is removed or compared.
            return new DetailsBackupDriveItem(drive, driveItem, Office365ChangeType.Add, parent);
          }
        }
        else
        {
          // The direct parent folder's record is tried first. If none is found, the library's
          // record (keyed by drive id) is used.
          parent = protectedObjects
                     .FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == driveItem.ParentReference.Id && !protectedObject.Deleted) ??
                   protectedObjects.FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == driveItem.ParentReference.DriveId && !protectedObject.Deleted);

          if (cloudTask.Options.ForceFullBackup)
          {
            return new DetailsBackupDriveItem(drive, driveItem, Office365ChangeType.Add, parent);
          }          

          if (driveItem.IsDriveFile())
          {
            // File versions are fetched from the service per item. The last one not marked deleted
            // counts as the current version.
            var lastVersions = await _cloudRestService.GetProtectedObjectsByExternalIdAsync(driveItem.Id, cloudTask.CancellationSource.Token);

            lastVersion = lastVersions.LastOrDefault(v => !v.Deleted);
          }
          else
          {
            // Folders are looked up only in the containers already loaded for this run.
            lastVersion = protectedObjects.FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == driveItem.Id && !protectedObject.Deleted);
          }
        }

        if (IsDeleted(driveItem))
        {
          driveItem.AdditionalData ??= new Dictionary<string, object>();
          // Records the former "path/name" of the deleted object. When there is no record this is
          // just "/".
          driveItem.AdditionalData["PathObjectDeleted"] = $"{lastVersion?.Path}/{lastVersion?.Name}";

          if (IsExists(lastVersion))
          {
            // A deleted item with no record keeps action None, since there is nothing to remove.
            action = IsSynchronized(driveItem, lastVersion, parent) ? Office365ChangeType.None : Office365ChangeType.Delete;
          }
        }
        else
        {
          if (parent == null)
          {
            _featureHelper.Logger.Error("Parent '{ParentReferenceId}' not exists", driveItem.ParentReference.Id);
            // Without a parent record there is nowhere to store the item, so Unknown is returned
            // and the item is not processed further.
            return new DetailsBackupDriveItem(drive, driveItem, Office365ChangeType.Unknown, parent, lastVersion);
          }
          if (IsExists(lastVersion))
          {
            // Order decides ties. An item that was both moved and renamed is reported as Move,
            // because IsMoved is tested first. A folder that fails IsSynchronized but is neither
            // moved nor renamed keeps None, because only files get Update.
            if (IsSynchronized(driveItem, lastVersion, parent))
            {
              // Unmodified item
              action = Office365ChangeType.None;
            }
            else if (lastVersion.Deleted)
            {
              // Received a previously deleted object. Check which object was deleted. Undelete it but also check if we have a other object with same name in this folder
              action = Office365ChangeType.Undelete;
            }
            else if (IsMoved(driveItem, lastVersion, parent))
            {
              // File or folder has been moved
              action = Office365ChangeType.Move;
            }
            else if (IsRenamed(driveItem, lastVersion, parent))
            {
              action = Office365ChangeType.Rename;
            }
            else if (driveItem.IsDriveFile())
            {
              // Last seen version of the file was modified
              action = Office365ChangeType.Update;
            }
          }
          else
          {
            // Looks for an existing container of the same name under the parent. For a file this
            // also sets LastVersion, so SaveFileToFileSystem removes it before storing.
            lastVersion = protectedObjects.FirstOrDefault(c => c.Name == driveItem.Name && c.ParentGuid == parent.Guid);
            // File or folder was added
            action = Office365ChangeType.Add;
          }
        }
        
        // An unchanged file counts as skipped in the task's progress. Unchanged folders are not
        // counted.
        if (action == Office365ChangeType.None && driveItem.IsDriveFile())
        {
          _featureHelper.SetProgress(cloudTask, diagnosticsCounter: new Counter(skippedObjects: 1));
        }

        return new DetailsBackupDriveItem(drive, driveItem, action, parent, lastVersion);
      }
      catch (Exception exception)
      {
        // Errors that must stop the task are rethrown, and all others only mark this item.
        if (TaskStateHandler.ShouldInterruptTask(exception))
        {
          throw;
        }

        _featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(DecorateDriveItemWithActionAsync));
        _featureHelper.ErrorHandler.SetError(driveItem.Id, exception);
        // The Unknown result has no parent or last version, so later steps cannot store it.
        return new DetailsBackupDriveItem(drive, driveItem, Office365ChangeType.Unknown);
      }
    }

    /// <summary>
    /// Removes the container recorded as the item's last version. The result reports whether the
    /// removal succeeded, with size 0 because nothing is transferred.
    /// </summary>
    private async Task<ResultBackupDriveItem> DeleteDriveItemAsync(DetailsBackupDriveItem deleteDriveItem, ISharePointCloudTask task)
    {
      try
      {
        // A false result from the helper marks the item as not backed up without recording an
        // error.
        var success = await _featureHelper.RemoveContainerAsync(task, deleteDriveItem.LastVersion);
        return new ResultBackupDriveItem(deleteDriveItem.Drive, deleteDriveItem.DriveItem, deleteDriveItem.Action, success, 0);

      }
      catch (Exception exception)
      {
        if (TaskStateHandler.ShouldInterruptTask(exception))
        {
          throw;
        }

        _featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(DeleteDriveItemAsync));
        _featureHelper.ErrorHandler.SetError(deleteDriveItem.DriveItem.Id, exception);
        return new ResultBackupDriveItem(deleteDriveItem.Drive, deleteDriveItem.DriveItem, deleteDriveItem.Action, false, 0);
      }

    }
    

    /// <summary>
    /// Sends one metadata request per distinct file id and returns the items paired with the
    /// service's responses. Duplicates and items whose request failed come back with an invalid
    /// response, so SaveFileToFileSystem skips them.
    /// </summary>
    private async Task<List<DetailsBackupDriveItem>> SendMetadataFiles(List<DetailsBackupDriveItem> decoratedDriveItemsList, CancellationToken cancellationToken)
    {
      try
      {
        // The listing can hold an id twice, for example when a failed item from an earlier run
        // also appears in the delta. Only the copy with the latest LastModifiedDateTime is sent.
        // Example: two entries with id X, the later one is sent and the earlier one is marked not
        // valid.
        var tmp = decoratedDriveItemsList.GroupBy(g => g.DriveItem.Id).Select(s =>
        {
          var items = s.OrderByDescending(o => o.DriveItem.LastModifiedDateTime).ToArray();
          return new { Item = items[0], Duplicates = items[1..] };
        }).ToList();
        var results = tmp.SelectMany(s => s.Duplicates).Select(s =>
        {
          _featureHelper.Logger.Warning("Skip send metadata for duplicate {item}", s.DriveItem.Id);
          // The parent is dropped for duplicates, and their invalid response stops them from being
          // staged.
          return new DetailsBackupDriveItem(s.Drive, s.DriveItem, s.Action, null, s.LastVersion, NotValid(s.DriveItem.Id));
        }).ToList();
        var decorateItems = tmp.Select(s => s.Item).ToList().ToDictionary(g => g.DriveItem.Id);


        var sendMetadataFiles = _cloudRestService.SendMetadataFilesAsync(decorateItems.Values
          .Select(file => new FileMetadataRequest(file.DriveItem.Id, file.DriveItem.Name, file.Parent.Guid, ProtectedObjectType.SHAREPOINT_LIB_FILE, string.Empty,
            file.DriveItem.LastModifiedDateTime.Value.ToUnixTimeMilliseconds(), string.IsNullOrEmpty(file.DriveItem.File.Hashes?.QuickXorHash)? file.LastVersion?.LastVersion?.QuickXorHash: file.DriveItem.File.Hashes?.QuickXorHash,
            size: file.DriveItem.Size)).ToList(), cancellationToken);
        
        await foreach (var fileMetadataResponse in sendMetadataFiles)
        {
          // Responses are matched back by ExternalSourceId. An item that gets no response is
          // missing from the returned list.
          var file = decorateItems[fileMetadataResponse.ExternalSourceId];
          results.Add(
            new DetailsBackupDriveItem(file.Drive, file.DriveItem, file.Action, file.Parent, file.LastVersion, fileMetadataResponse)
          );
        }
        return results;
      }
      catch (Exception ex)
      {
        if (TaskStateHandler.ShouldInterruptTask(ex))
        {
          throw;
        }

        _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
          nameof(DocumentLibraryBackupFeature), nameof(SendMetadataFiles));

        // A failure of the whole request marks every item, duplicates included, as not valid and
        // records the error for each of them.
        return decoratedDriveItemsList.Select(s =>
        {
          _featureHelper.ErrorHandler.SetError(s.DriveItem.Id, ex);
          return new DetailsBackupDriveItem(s.Drive, s.DriveItem, s.Action, null, s.LastVersion, NotValid(s.DriveItem.Id));
        }).ToList();
      }

      static FileMetadataResponse NotValid(string externalSourceId) => new()
      {
        IsValid = false,
        ExternalSourceId = externalSourceId,
        ProtectedObjectGuid = string.Empty,
        ProtectedObjectVersionGuid = string.Empty
      };
    }
    /// <summary>
    /// Downloads a file's content and stages it under the protected object and version that the
    /// metadata response assigned. The result tells SendConfirmationSavedFiles whether the file was
    /// staged and which version to confirm.
    /// </summary>
    private async Task<StageBackupDriveItem> SaveFileToFileSystem(DetailsBackupDriveItem decoratedDriveItem, ISharePointCloudTask cloudTask,
      HttpMessageHandler httpMessageHandler)
    {
      var metadata = decoratedDriveItem.MetadataResponse;

      try
      {

        // No valid metadata means no object or version guid, so nothing is downloaded and the item
        // is not sent for confirmation.
        if (metadata == null || !metadata.IsValid)
        {
          return new StageBackupDriveItem(decoratedDriveItem.Drive, decoratedDriveItem.DriveItem, decoratedDriveItem.Action, false,
            null, null, null, 0);
        }

        // Removes the previous record of the file before the new content is staged, when it is
        // another object than the one the metadata went to.
        if (decoratedDriveItem.LastVersion?.ExternalSourceId != null && decoratedDriveItem.LastVersion.Guid != metadata.ProtectedObjectGuid)
        {
          await _featureHelper.RemoveObjectAsync(decoratedDriveItem.LastVersion, cloudTask.CancellationSource.Token);
        }

        // A size of zero or null skips the download and stages an empty stream.
        var fileContent =
          decoratedDriveItem.DriveItem.Size > 0
            ? await GetDriveItemContentStream(cloudTask.SiteExternalSourceId, decoratedDriveItem.DriveItem, cloudTask.CancellationSource.Token)
            : Stream.Null;

        await using (fileContent)
        {
          // The Graph hash is passed with the content, and a mismatch surfaces as
          // HashMismatchException below.
          await StageProvider.SaveAsync(fileContent, metadata,
            decoratedDriveItem.DriveItem.File.Hashes?.QuickXorHash, cloudTask.CancellationSource.Token);

          return new StageBackupDriveItem(
            decoratedDriveItem.Drive,
            decoratedDriveItem.DriveItem, 
            decoratedDriveItem.Action, 
            true, 
            metadata.ProtectedObjectGuid,
            metadata.ProtectedObjectVersionGuid,
            StageProvider.GetStageFilename(metadata.ProtectedObjectGuid, metadata.ProtectedObjectVersionGuid),
            decoratedDriveItem.DriveItem.Size ?? 0
          );
        }
      }
      catch (InvalidFileSizeException)
      {
        _featureHelper.Logger.Error("Files size don't match. File details: Name={DriveItemName}, Guid={Guid}, Id={DriveItemId}",
          decoratedDriveItem.DriveItem.Name, metadata?.ProtectedObjectGuid, decoratedDriveItem.DriveItem.Id);

        // Size and hash mismatches are logged but not recorded in the error handler. The guids are
        // still kept, so the version is confirmed as not stored.
        return NotStaged(null);
      }
      catch (HashMismatchException exception)
      {
        _featureHelper.Logger.Error(exception, "Hash mismatch for file: {Id}", decoratedDriveItem.DriveItem.Id);

        return NotStaged(null);
      }
      catch (DeviceOutOfSpaceException)
      {
        // Running out of disk space always ends the task, before the generic handler could absorb
        // it.
        throw;
      }
      catch (Exception exception)
      {
        if (TaskStateHandler.ShouldInterruptTask(exception))
        {
          throw;
        }

        _featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(SaveFileToFileSystem));

        _featureHelper.ErrorHandler.SetError(decoratedDriveItem.DriveItem.Id, exception);

        return NotStaged(exception);
      }

      // The version made for the file is confirmed as not stored.
      StageBackupDriveItem NotStaged(Exception exception) => new(
        decoratedDriveItem.Drive,
        decoratedDriveItem.DriveItem, 
        decoratedDriveItem.Action, 
        false, 
        metadata?.ProtectedObjectGuid,
        metadata?.ProtectedObjectVersionGuid,
        null,
        0,
        exception: exception
      );
    }

    /// <summary>
    /// Confirms the staged versions with the service and returns each item's final backed-up state.
    /// </summary>
    private async Task<List<ResultBackupDriveItem>> SendConfirmationSavedFiles(
        List<StageBackupDriveItem> resultSavedDriveItemsList,
        CancellationToken cancellationToken)
    {
      try
      {
        // Items that have a version go to confirmation, whether staged or not; the others are
        // returned as they are.
        var resultBackupDriveItemsToConfirmation = resultSavedDriveItemsList
          .Where(savedDriveItem => !string.IsNullOrEmpty(savedDriveItem.VersionGuid))
          .ToList();

        // The service answers with the version guids it could not find. Example: an item staged as
        // version V that is listed here is reported as not backed up.
        var notFound = resultBackupDriveItemsToConfirmation.Count == 0
          ? new List<string>()
          : await _cloudRestService.SendConfirmationSavedFilesToFileSystemAsync(
            resultBackupDriveItemsToConfirmation.Select(c => c.ToConfirmationSaveFileRequest()).ToList(), cancellationToken);

        return resultSavedDriveItemsList
          .Select(s => new ResultBackupDriveItem(s.Drive, s.DriveItem, s.Action, s.BackedUp && !notFound.Contains(s.VersionGuid), s.Size, s.Exception))
          .ToList();
      }
      catch (Exception ex)
      {
        if (TaskStateHandler.ShouldInterruptTask(ex))
        {
          throw;
        }

        _featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception",
          nameof(DocumentLibraryBackupFeature), nameof(SendConfirmationSavedFiles));

        // When the confirmation itself fails, every item is reported as not backed up, and any
        // stage exception is not carried over.
        return resultSavedDriveItemsList.Select(s =>
        {
          _featureHelper.ErrorHandler.SetError(s.DriveItem.Id, ex);
          return new ResultBackupDriveItem(s.Drive, s.DriveItem, s.Action, false, s.Size);
        }).ToList();
      }
    }
    #region CheckUtils

    /// <summary>
    /// IsDeleted returns true when item was deleted on MS Graph.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    private bool IsDeleted(DriveItem item) => item.Deleted != null;

    /// <summary>
    /// IsExists returns true when item exists in Selridor Cloud Database.
    /// </summary>
    /// <param name="lastVersion"></param>
    /// <returns></returns>
    private bool IsExists(ProtectedObjectDetails lastVersion) => lastVersion != null;

    /// <summary>
    /// True when the record belongs to this item but its stored parent is a different container
    /// from the parent found now.
    /// </summary>
    private bool IsMoved(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent) =>
      item.Id == lastVersion.ExternalSourceId && lastVersion.ParentGuid != parent.Guid;

    /// <summary>
    /// True when the record belongs to this item but the stored name differs from the current one.
    /// </summary>
    private bool IsRenamed(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent) =>
      item.Id == lastVersion.ExternalSourceId && item.Name != lastVersion.Name;
    
    /// <summary>
    /// True when id, name, deleted state and both sides of the parent link all match. Folders need
    /// nothing more, and files must also have the same last-modified time in Unix milliseconds as
    /// the stored version. An item that is neither file nor folder is never synchronized.
    /// </summary>
    private bool IsSynchronized(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
    {
      if (item.Id == lastVersion.ExternalSourceId
          && item.Name == lastVersion.Name
          && item.Deleted != null == lastVersion.Deleted
          && (item.ParentReference.Id == parent.ExternalSourceId || item.ParentReference.DriveId == parent.ExternalSourceId)
          && lastVersion.ParentGuid == parent.Guid)
      {
        if (item.Folder != null) //  Is folder
          return true;

        if (item.File != null) // Is file
        {
          return item.FileSystemInfo.LastModifiedDateTime.Value.ToUnixTimeMilliseconds() == lastVersion.LastVersion.LastWriteDate;
        }
      }

      return false;
    }

    #endregion

    #region Synchronization Token

    /// <summary>
    /// Reads the stored per-drive tokens from the task's optional properties and keeps only the set
    /// tokens whose drive id belongs to a protected container. Example: prefix+"D1" is kept if a
    /// container has ExternalSourceId "D1", while prefix+"D2" with no such container is dropped.
    /// </summary>
    private IReadOnlyDictionary<string, SynchronizationToken> LoadSynchronizationTokens(ISharePointCloudTask task, IReadOnlyCollection<ProtectedObjectDetails> containers)
    {
      _featureHelper.Logger.Verbose("Optional properties from task: {OptionalProperties}", task.OptionalProperties);

      var dictSynchronizationTokens = task.OptionalProperties.Where(dict => dict.Key.StartsWith(OptionalPropertiesNames.GlobalSynchronizationToken))
        .Select(optionalProperty =>
        {
          var (key, _) = optionalProperty;

          var globalToken = new SynchronizationToken(task.OptionalProperties[key]);

          if (globalToken.IsSet)
          {
            var containerId = key.Replace(OptionalPropertiesNames.GlobalSynchronizationToken, string.Empty);
            if (containers.Any(c => c.ExternalSourceId == containerId))
            {
              return (OptionalPropertiesNames.GlobalSynchronizationToken + containerId, globalToken);
            }
          }
          else
          {
            _featureHelper.Logger.Error("Could not load {GlobalSynchronizationToken}. Last value is {LastGlobalSynchronizationToken}",
              OptionalPropertiesNames.GlobalSynchronizationToken, task.OptionalProperties[key]);
          }

          // The default tuple has a null key and is filtered out on the next line.
          return default;
        })
        .Where(x => x.Item1 != null)
        .ToDictionary(kvp => kvp.Item1, kvp => kvp.Item2);

      _featureHelper.Logger.Verbose("Synchronization tokens from task: {@DictSynchronizationTokens}", dictSynchronizationTokens);

      return dictSynchronizationTokens;
    }

    /// <summary>
    /// Returns the stored token for the drive, or a new default token when none was loaded, for
    /// example after a forced full backup.
    /// </summary>
    private SynchronizationToken GetGlobalSynchronizationTokenOrEmpty(string externalSourceId, IReadOnlyDictionary<string, SynchronizationToken> dictSynchronizationTokens)
    {
      var synchronizationToken = new SynchronizationToken();
      if (dictSynchronizationTokens.ContainsKey(GlobalSynchronizationTokenKey(externalSourceId)))
      {
        synchronizationToken = dictSynchronizationTokens[OptionalPropertiesNames.GlobalSynchronizationToken + externalSourceId];
      }

      return synchronizationToken;
    }

    private async Task SendSynchronizationTokensAsync(IReadOnlyDictionary<string, SynchronizationToken> dictSynchronizationTokens, ISharePointCloudTask task)
    {
      _featureHelper.Logger.Verbose("Sending synchronization tokens {DictSynchronizationTokens}", dictSynchronizationTokens);
      // With no tokens there is no request, so the task's stored tokens stay as they were.
      if (dictSynchronizationTokens.Count == 0)
      {
        return;
      }

      // Tokens go out as strings in a PATCH, which updates only the sent keys. A failed send is
      // only logged and never throws.
      if (await _cloudRestService.SendOptionalPropertiesAsync(task.Guid, dictSynchronizationTokens.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()), HttpMethod.Patch, task.CancellationSource.Token))
      {
        _featureHelper.Logger.Verbose("Agent has sent {Count} synchronization tokens", dictSynchronizationTokens.Count);
      }
      else
      {
        _featureHelper.Logger.Error("Agent has not sent {Count} synchronization tokens", dictSynchronizationTokens.Count);
      }
    }

    #endregion

    #region Utils

    /// <summary>
    /// Returns the drive's delta items followed by the failed items to retry, leaving out retries
    /// that the delta reports as deleted. The progress totals count only the delta items, so
    /// retries are not included.
    /// </summary>
    private async Task<IEnumerable<DriveItem>> GetSourceAsync(IReadOnlyDictionary<string, DriveItem> unprotectedItems, ISharePointCloudTask cloudTask, string diveId, SynchronizationToken synchronizationToken, string parentFolderId = null)
    {
      var sourceItems = await GetIncrementalChangesAsync(cloudTask.SiteExternalSourceId, diveId, parentFolderId, synchronizationToken, cloudTask.CancellationSource.Token).ToListAsync(cloudTask.CancellationSource.Token);
      // Only items whose deleted state is "deleted" suppress a retry. Other deleted items still
      // pass.
      var deletedItemsId = sourceItems.Where(w => w.Deleted?.State == "deleted").Select(s => s.Id);

      var unprocessedItems = unprotectedItems.Values.Where(w => !deletedItemsId.Contains(w.Id));
      var drives = sourceItems.Count(x => x.IsDriveFile());
      var folders = sourceItems.Count(x => x.IsDriveFolder());
      _featureHelper.SetProgress(
        cloudTask,
        totalObjects: drives,
        totalDirectories: folders);
      // An id can appear both in the delta and among the retries. SendMetadataFiles later keeps
      // only the most recently modified copy.
      return sourceItems.Concat(unprocessedItems);
    }

    /// <summary>
    /// Partitions backup results into items that failed and items from last backup that were backed up now
    /// </summary>
    /// <param name="backupDriveItemsList"></param>
    /// <param name="unprotectedObjects">Unprotected objects</param>
    /// <returns>Dictionaries of unprotected items to send and of previously unprotected items to delete, keyed by id of object.</returns>
    private (Dictionary<string, DriveItem>, Dictionary<string, DriveItem>) PartitionDriveItemsByStatus(ICollection<ResultBackupDriveItem> backupDriveItemsList, IReadOnlyDictionary<string,DriveItem> unprotectedObjects)
    {
      var unprotectedItems    = new Dictionary<string, DriveItem>();
      var protectedItems = new Dictionary<string, DriveItem>();

      foreach (var backupDriveItem in backupDriveItemsList)
      {
        if (backupDriveItem.BackedUp)
        {
          // Only items that failed in an earlier run are added here, so the caller can clear them.
          if (unprotectedObjects.TryGetValue(backupDriveItem.DriveItem.Id, out var unprotectedItem))
          {
            protectedItems.TryAdd(backupDriveItem.DriveItem.Id, null);
          }

          _featureHelper.Logger.Information("{FileType} '{DriveItemId}', action '{Action}', status 'completed'", backupDriveItem.DriveItem.File != null ? ProtectedObjectType.SHAREPOINT_LIB_FILE : ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY, backupDriveItem.DriveItem.Id, backupDriveItem.Action);
        }
        else
        {
          var unprotectedItem = backupDriveItem.DriveItem;

          unprotectedItem.AdditionalData            ??= new Dictionary<string, object>();
          // Each failed item is stamped with the time it failed and its intended action before it
          // is sent as unprotected.
          unprotectedItem.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
          unprotectedItem.AdditionalData["Action"]         = backupDriveItem.Action;

          // TryAdd keeps the first failure per id, and later duplicates are ignored.
          unprotectedItems.TryAdd(backupDriveItem.DriveItem.Id, backupDriveItem.DriveItem);

          _featureHelper.Logger.Information("{FileType} '{DriveItemId}', action '{Action}', status 'failed'", backupDriveItem.DriveItem.File != null ? ProtectedObjectType.SHAREPOINT_LIB_FILE : ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY, backupDriveItem.DriveItem.Id, backupDriveItem.Action);
        }
      }

      return (unprotectedItems, protectedItems);
    }
    #endregion

    #region Graph Api provider

    /// <summary>
    /// The content of the item, read from the library (drive) it is in.
    /// </summary>
    private async Task<Stream> GetDriveItemContentStream(string siteExternalSourceId, DriveItem item, CancellationToken cancellationToken = default)
    {
      // The content is read through the drive named in the item's parent reference, not the drive
      // being iterated.
      var content = await _graphClient.Sites[siteExternalSourceId].Drives[item.ParentReference.DriveId].Items[item.Id].Content.Request().GetAsync(cancellationToken);
      // The wrapper receives the expected size and MIME type, with 0 when the size is unknown.
      return new OneDriveReadOnlyAsyncStream(content, item.Size ?? 0, item.File?.MimeType);
    }

    #endregion

    #region Delta Helper


    /// <summary>
    /// Checks a token by requesting a delta page with it. Any exception counts as invalid, and the
    /// error is recorded against parentFolderId when one is given.
    /// </summary>
    private async Task<bool> IsTokenValidAsync(string siteId, string parentFolderId, SynchronizationToken token)
    {
      _featureHelper.Logger.Debug("Method: {MethodName}", nameof(IsTokenValidAsync));
      try
      {
        var options = new List<Option> { GetQueryOption(token, JalveBex.Core.Office365.DTO.Exchange.Enum.WellKnownDriveName.SharePoint) };

        await _graphClient.Sites[siteId].Drives[parentFolderId].Root.Delta().Request(options).GetAsync();
        return true;
      }
      catch (Exception exception)
      {
        _featureHelper.Logger.WarningWithSource("throws exception", nameof(DocumentLibraryBackupFeature), nameof(IsTokenValidAsync));

        if (parentFolderId != null)
        {
          _featureHelper.ErrorHandler.SetError(parentFolderId, exception);
        }
        return false;
      }
    }

    private static QueryOption GetQueryOption(SynchronizationToken token, WellKnownDriveName driveName = WellKnownDriveName.None)
    {
      switch (driveName)
      {
        case WellKnownDriveName.None:
          {
            return GetQueryOption(token, JalveBex.Core.Office365.DTO.Exchange.Enum.WellKnownDriveName.None);
          }
        case WellKnownDriveName.SharePoint:
        case WellKnownDriveName.OneDrive:
          {
            // A skip token is preferred over a delta token, and both are sent under the same
            // "token" parameter. With neither, the method returns null.
            if (!string.IsNullOrEmpty(token?.SkipToken))
            {
              return new QueryOption("token", token.SkipToken);
            }
            
            if (!string.IsNullOrEmpty(token?.DeltaToken))
            {
              return new QueryOption("token", token.DeltaToken);
            }

            return null;
          }
        default:
          throw new NotImplementedException($"'{driveName.ToString()}' is not implemented yet");
      }
    }
    #endregion

    private string GetDeltaToken(ICollectionPage<DriveItem> delta) => GetToken(delta, DeltaLink);

    private string GetSkipToken(ICollectionPage<DriveItem> delta) => GetToken(delta, NextLink);

    /// <summary>
    /// Prefers the next-page (skip) token. Only a page without one yields the delta token. Each
    /// result has exactly one of the two fields set.
    /// </summary>
    private bool TrySetToken(ICollectionPage<DriveItem> page, out SynchronizationToken token)
    {
      if (TrySetSkipToken(page, out token))
      {
        return true;
      }

      if (TrySetDeltaToken(page, out token))
      {
        return true;
      }

      return false;
    }

    private bool TrySetSkipToken(ICollectionPage<DriveItem> page, out SynchronizationToken token)
    {
      var skipToken = GetSkipToken(page);
      if (skipToken == null)
      {
        token = null;
        return false;
      }

      token = new SynchronizationToken
      {
        DeltaToken = null,
        SkipToken = skipToken
      };
      return true;
    }

    private bool TrySetDeltaToken(ICollectionPage<DriveItem> page, out SynchronizationToken token)
    {
      var deltaToken = GetDeltaToken(page);
      if (deltaToken == null)
      {
        token = null;
        return false;
      }

      token = new SynchronizationToken
      {
        DeltaToken = deltaToken,
        SkipToken = null
      };
      return true;
    }

    /// <summary>
    /// Method find token by type
    /// </summary>
    /// <param name="delta"></param>
    /// <param name="oDataType">@odata.nextLink or @odata.deltaLink</param>
    /// <param name="method">method name</param>
    /// <returns></returns>
    private string GetToken(ICollectionPage<DriveItem> delta, string oDataType, [CallerMemberName] string method = "")
    {
      // Returns everything after the first "token=" up to the end of the link. Example: a link
      // ending "delta?token=abc" gives "abc". A match at position 0 is not accepted and gives
      // null.
      string token = null;
      try
      {
        // The key is checked before the value is read as text. A missing value therefore leaves
        // the token null rather than throwing.
        if (delta.AdditionalData.ContainsKey(oDataType) && (!string.IsNullOrWhiteSpace(oDataType)))
        {
          var odataLink = delta.AdditionalData[oDataType]?.ToString();
          if (odataLink != null)
          {
            var tokenStartPosition = odataLink.IndexOf(TokenParameterName, StringComparison.Ordinal);
            if (tokenStartPosition > 0)
            {
              token = odataLink.Remove(0, tokenStartPosition + TokenParameterName.Length);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Errors are only logged under the calling method's name, so the caller sees a null token
        // instead of an exception.
        _featureHelper.Logger.Error("{@Method} has thrown an exception", method, ex);
      }

      return token;
    }
  }
}
