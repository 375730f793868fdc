using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.DTO;
using JalveBex.Core.Enums;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.SelridorRestCommunication.Enum;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Exceptions;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Features.Sharepoint;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Streams;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StorageProviders;
using JalveBex.Core.Office365.Services;
using JalveBex.Core.Services;
using Microsoft.Graph;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;
using DeltaRequest = JalveBex.Core.DTO.ProtectedObjectUserSearchRequest;

namespace JalveBex.Core.Office365.Features.SharePoint
{
  public class DocumentLibraryBackupFeature : IAsyncDisposable
  {
    private const string UnprotectedAtKey   = "UnprotectedAtKey";
    private const string TokenParameterName = "token=";
    private const string DeltaLink          = "@odata.deltaLink";
    private const string NextLink           = "@odata.nextLink";

    private readonly IDriveItemProvider                                      _driveItemProvider;
    private readonly IGraphServiceClient                                     _graphClient;
    private readonly IPublicSelridorRestService                                  _selridorRestService;
    

    private readonly FeatureHelper _featureHelper;
    private readonly DocumentLibraryFeatureHelper _documentLibraryFeatureHelper;
    private IStageProvider StageProvider { get; }
    private IStorageProvider StorageProvider { get; }

    public DocumentLibraryBackupFeature(IDriveItemProvider driveItemProvider, 
      IGraphServiceClient graphClient, IPublicSelridorRestService selridorRestService,
      IStageProvider stageProvider, IStorageProvider storageProvider,
      FeatureHelper featureHelper, DocumentLibraryFeatureHelper documentLibraryFeatureHelper)
    {
      _driveItemProvider = driveItemProvider;
      _graphClient       = graphClient;
      _selridorRestService   = selridorRestService;
      StageProvider = stageProvider;
      StorageProvider = storageProvider;

      _featureHelper = featureHelper;
      _documentLibraryFeatureHelper = documentLibraryFeatureHelper;
    }

    private readonly string _rootPath = "/office365/sharepoint";

    #region SynchronizationToken

    private SynchronizationToken SynchronizationToken { get; set; }

    public ValueTask DisposeAsync()
    {
      return new ValueTask(Task.CompletedTask);
    }
    private string GlobalSynchronizationTokenKey(string externalSourceId) =>
      OptionalPropertiesNames.GlobalSynchronizationToken + externalSourceId;

    #endregion

    #region BackupObjects

    internal async Task BackupDocumentLibrariesAsync(HttpMessageHandler httpMessageHandler, Site site, SharePointTaskDetails taskDetails, ProtectedObjectDetails restoredSharePointContainer)
    { 
      var processedSynchronizationTokens = new Dictionary<string, SynchronizationToken>();
      try
      {
        var unprotectedBackupObjects = await LoadUnprotectedObjectsAsync();
        if (unprotectedBackupObjects.Any())
        {
          _featureHelper.Logger.Information("The JalveBex has {Count} to backup from last backup document libraries", unprotectedBackupObjects.Count);
        }
        var restoredSharePointDocumentLibrariesContainer = await _featureHelper.RestoreContainerAsync(taskDetails, restoredSharePointContainer, "documentlibraries", FileType.SHAREPOINT_LIB_DIRECTORY);

        // The libraries container is undeleted before it is used as the parent of the drive
        // containers.
        if (restoredSharePointDocumentLibrariesContainer.Deleted)
        {
          var protectedObjectsPatchRequest = new ProtectedObjectsPatchRequest
          {
            Deleted          = false,
            ExternalSourceId = restoredSharePointDocumentLibrariesContainer.ExternalSourceId
          };
          restoredSharePointDocumentLibrariesContainer = await _featureHelper.UpdateContainerAsync(taskDetails, restoredSharePointDocumentLibrariesContainer.Guid, protectedObjectsPatchRequest);
        }

        var protectedContainers = await _featureHelper.GetSynchronizedContainersAsync(taskDetails, restoredSharePointDocumentLibrariesContainer, FileType.SHAREPOINT_LIB_DIRECTORY).ToListAsync();
        // A forced full backup keeps only the "documentlibraries" root container. Every drive and
        // item then looks new and is decorated as Add.
        if (taskDetails.Options.ForceFullBackup)
        {
          protectedContainers = new List<ProtectedObjectDetails>(protectedContainers.Where(c => c.Path == _rootPath && c.Name == "documentlibraries"));
        }

        // An empty dictionary here makes every drive start from an empty token, i.e. a full delta
        // listing.
        var sourceSynchronizationTokens = taskDetails.Options.ForceFullBackup
          ? new Dictionary<string, SynchronizationToken>()
          : LoadSynchronizationTokens(taskDetails, protectedContainers);

        var drives = await GetRootDrivesAsync(protectedContainers, taskDetails, site.Id);
        
        foreach (var drive in drives)
        {          
          var synchronizationToken = GetGlobalSynchronizationTokenOrEmpty(drive.Id, sourceSynchronizationTokens);
          // Sorting by IsDriveFile puts folders (false) before files (true), so containers exist
          // before their files are decorated and looked up by parent.
          var driveItems           = (await GetSourceAsync(unprotectedBackupObjects, taskDetails, drive.Id, synchronizationToken)).OrderBy(c => c.IsDriveFile()).ToList();

          var backupDriveItemsList = await BackupIncrementalChangesDriveItemsAsync(driveItems, protectedContainers, taskDetails, httpMessageHandler, synchronizationToken, drive);
          // SynchronizationToken is the instance field last written by the delta listing, not the
          // local token passed in. It is stored only when set, so a drive whose listing produced
          // no token keeps its previous token unchanged on the server.
          if (SynchronizationToken is { IsSet: true })
          {
            processedSynchronizationTokens[OptionalPropertiesNames.GlobalSynchronizationToken + drive.Id] = SynchronizationToken;
          }
          var (unprotected, protect) = PartitionDriveItemsByStatus(backupDriveItemsList, unprotectedBackupObjects);
          await SendUnprotectedDriveItemAsync(taskDetails, unprotected, protect);
        }
      }
      finally
      {
        // Runs in finally, so tokens for drives already processed are saved even when a later
        // drive throws. A failure therefore resumes from the last completed drive.
        await SendSynchronizationTokensAsync(processedSynchronizationTokens, taskDetails);
      }
    }

    private async Task<IEnumerable<Drive>> GetRootDrivesAsync(IReadOnlyCollection<ProtectedObjectDetails> protectedContainers, SharePointTaskDetails taskDetails, string siteId)
    {
      // First throws if no "documentlibraries" container under the root path is in the list. The
      // container is restored above, so it is expected to be present.
      var parent = protectedContainers.First(v => v.Path == _rootPath && v.Name == "documentlibraries");

      var rootDrives = await _documentLibraryFeatureHelper.GetAllRootDrivesAsync(_graphClient, siteId, taskDetails.CancellationSource.Token).ToListAsync(taskDetails.CancellationSource.Token);
      var systemDrives = await _documentLibraryFeatureHelper.GetSystemDrivesAsync(_graphClient, siteId, taskDetails.CancellationSource.Token)
        .ToListAsync(taskDetails.CancellationSource.Token);
      var drives = rootDrives.Concat(systemDrives);      

      // Delete containers that are registered but don't exist in DocumentLibraries. Respects hierarchy
      foreach (var m in protectedContainers
         .Where(m => !m.Deleted
                     && m.Name != parent.Name
                     && m.Parent.Name == parent.Name
                     && drives.All(i => i.Id != m.ExternalSourceId)))
      {
        if (_featureHelper.RemoveContainer(taskDetails, m))
        {
          _featureHelper.Logger.Information("{DriveItemType} '{ExternalSourceId}', action '{Action}', status completed", DriveItemType.Folder, m.ExternalSourceId, Office365ChangeType.Delete);
        }
      }

      return drives;
    }


    /// <summary>
    /// Loads unprotected objects from last backup from SelridorCloud 
    /// and returns a dictionary where key is 'ExternalSourceId' and the value is DriveItem
    /// </summary>
    /// <returns></returns>
    private async Task<IReadOnlyDictionary<string, DriveItem>> LoadUnprotectedObjectsAsync()
    {
      return (await _selridorRestService.GetAllUnprotectedObjectsAsync(new[] { "DriveItem", "DriveItem" })
        .Select(uo =>
        {
          var unprotectedFormat = JsonConvert.DeserializeObject<UnprotectedObject<DriveItem, DriveItem>>(uo.Metadata);

          // Entries whose metadata does not deserialise to an item become default tuples, which
          // the Where below drops.
          if (unprotectedFormat?.Item == null)
          {
            return default;
          }

          return (unprotectedFormat.UnprotectedAt, unprotectedFormat.Item);
        })
        .Where(i =>
        {
          var (unprotectedAt, driveItem) = i;
          // A tuple survives if either field is set. Only the all-default tuple from the branch
          // above is filtered out.
          return unprotectedAt != 0 || driveItem != null;
        })
        .OrderBy(tuple => tuple.Item1)
        .ToDictionaryAsync(kvp => kvp.Item2.Id, kvp => kvp.Item2));
    }

    /// <summary>
    /// Send unprotected and protected files
    /// to the SelridorCloud
    /// </summary>
    /// <param name="taskDetails"></param>
    /// <param name="unprotectedItems">Send DriveItem</param>
    /// <param name="protectedItems">Delete DriveItem</param>
    /// <returns></returns>
    private async Task SendUnprotectedDriveItemAsync(SharePointTaskDetails taskDetails, IReadOnlyDictionary<string, DriveItem> unprotectedItems, IReadOnlyDictionary<string, DriveItem> protectedItems)
    {
      if (unprotectedItems.Any())
      {
        await SendUnprotectedObjects(taskDetails, unprotectedItems);
      }

      if (protectedItems.Any())
      {
        await DeleteUnprotectedObjectsAsync(taskDetails, protectedItems);
      }
    }
    /// <summary>
    /// Send unprotected files 
    /// to the SelridorCloud
    /// </summary>
    /// <param name="task"></param>
    /// <param name="unprotectedItems"></param>
    /// <returns></returns>
    private Task<bool> SendUnprotectedObjects(SharePointTaskDetails task, IReadOnlyDictionary<string, DriveItem> unprotectedItems)
    {
      var unprotTmp = unprotectedItems.Select(ui => new UnprotectedObjectRequest
      {
        ExternalSourceId = ui.Key,
        Metadata         = JsonConvert.SerializeObject(new UnprotectedObject<DriveItem, DriveItem> { Container = null, Item = ui.Value, UnprotectedAt = (long)ui.Value.AdditionalData[UnprotectedAtKey] }),
        Type             = "DriveItem"
      });
      return _selridorRestService.SendUnprotectedObjectsAsync(unprotTmp, task.CancellationSource.Token);
    }

    /// <summary>
    /// Send protected files (Deleted = true)
    /// to the SelridorCloud
    /// </summary>
    /// <param name="task"></param>
    /// <param name="protectedItems"></param>
    /// <returns></returns>
    private Task<bool> DeleteUnprotectedObjectsAsync(SharePointTaskDetails task, IReadOnlyDictionary<string, DriveItem> protectedItems)
    {
      var protTmp = protectedItems.Select(ui => new UnprotectedObjectRequest { ExternalSourceId = ui.Key });
      return _selridorRestService.DeleteUnprotectedObjectAsync(protTmp, task.CancellationSource.Token);
    }

    /// <summary>
    /// Decorates the DriveItems with actions, executes folder actions
    /// and backs up changed files in chunks.
    /// </summary>
    internal async Task<ICollection<ResultBackupDriveItem>> BackupIncrementalChangesDriveItemsAsync(ICollection<DriveItem> sourceDriveItemsList,
      ICollection<ProtectedObjectDetails> protectedObjects, SharePointTaskDetails taskDetails, HttpMessageHandler httpMessageHandler,
      SynchronizationToken synchronizationToken = null, Drive drive = null)
    {
      var decoratedDriveItems = sourceDriveItemsList
        .ToAsyncEnumerable()
        .SelectAwait(async driveItem => await DecorateDriveItemWithActionAsync(protectedObjects, taskDetails, driveItem, drive))
        .Select(driveItem =>
        {
          var driveItemType = driveItem.DriveItem.IsDriveFile() ? DriveItemType.File : DriveItemType.Folder;

          if (driveItem.Action == Office365ChangeType.Unknown)
          {
            // Items that failed decoration are returned as not backed up, so they are kept as
            // unprotected and retried.
            return new { Item = driveItem, Value = new ResultBackupDriveItem(driveItem.DriveItem, driveItem.Action, false, driveItem.MetadataResponse?.TempGuid) };
          }

          // An unchanged file needs no transfer and counts as backed up.
          if (driveItem.Action == Office365ChangeType.None && driveItemType == DriveItemType.File)
          {
            return new { Item = driveItem, Value = new ResultBackupDriveItem(driveItem.DriveItem, driveItem.Action, true, driveItem.MetadataResponse?.TempGuid) };
          }

          if (driveItemType == DriveItemType.Folder)
          {
            return new { Item = driveItem, Value = ExecuteDriveFolderAction(protectedObjects, driveItem, taskDetails) };
          }

          // A null Value marks a file that still has to be transferred. The lookup below splits on
          // that.
          return new { Item = driveItem, Value = (ResultBackupDriveItem)null };
        });

      // Key true holds files to back up, key false holds items already resolved, including folders
      // whose action already ran.
      var mapped = await decoratedDriveItems.ToLookupAsync(k => k?.Value == null);

      var containersToReprocess = mapped[false]
        .Where(c => c.Value.ContainersToReProcess != null)
        .SelectMany(i => i.Value.ContainersToReProcess)
        .ToList();

      // Folders that were recreated lose their old file records. Their current children are
      // fetched directly and queued as updates so the files are stored again under the new
      // container.
      var filesToReprocess = await GetSourceContainersToReprocessAsync(containersToReprocess, taskDetails, drive?.Id, synchronizationToken);

      var synchronizedDriveItems = mapped[false].ToList();

      var backedUpFiles = await mapped[true]
        .Where(item => item.Item.DriveItem.IsDriveFile() && item.Item.Action != Office365ChangeType.Unknown)
        .Select(c => c.Item)
        .Concat(filesToReprocess)
        .Buffer(25)
        .ToAsyncEnumerable()
        .SelectMany(chunk => ExecuteDriveFileOnFileSystem(chunk, taskDetails, httpMessageHandler))
        .ToListAsync();

      return synchronizedDriveItems.Select(s => s.Value).Concat(backedUpFiles).ToList();
    }

    /// <summary>
    /// Returns files of the recreated containers, which must be backed up again
    /// </summary>
    private async Task<List<DetailsBackupDriveItem>> GetSourceContainersToReprocessAsync(IReadOnlyCollection<ProtectedObjectDetails> containersToReprocess,
      SharePointTaskDetails taskDetails, string driveId, SynchronizationToken synchronizationToken)
    {
      var filesToSynchronize = new List<DetailsBackupDriveItem>();

      foreach (var container in containersToReprocess.Where(item => !item.Deleted))
      {
        // Passes an empty unprotected set so earlier failures are not appended twice. Only entries
        // with a File facet are kept, so subfolders are not reprocessed here.
        var files = (await GetSourceAsync(new Dictionary<string, DriveItem>(), taskDetails, driveId, synchronizationToken, container.ExternalSourceId))
          .ToList()
          .Where(driveItem => driveItem.File != null)
          .Select(file => new DetailsBackupDriveItem(file, Office365ChangeType.Update, container, new ProtectedObjectDetails()));

        filesToSynchronize.AddRange(files);
      }

      return filesToSynchronize;
    }

    #endregion

    #region Delta

    /// <summary>
    /// Execute delta synchronization and returns series of DriveItems
    /// with changes from last synchronization.
    ///
    /// Note: This is an asynchronous iterator (IAsyncEnumerable) which is available only in C# 8.0.
    /// The IAsyncEnumerable<DriveItem> returned from GetIncremental() 
    /// is directly iterated by await foreach statement.
    /// </summary>
    /// <param name="siteId"></param>
    /// <param name="driveId"></param>
    /// <param name="parentFolderId"></param>
    /// <param name="synchronizationToken"></param>
    /// <param name="token">Cancellation token</param>
    private async IAsyncEnumerable<DriveItem> GetIncrementalChangesAsync(string siteId, string driveId, string parentFolderId = null, SynchronizationToken synchronizationToken = null,
      CancellationToken? token = default)
    {
      _featureHelper.Logger.Debug("Method: {@methodName}", "GetIncrementalChangesAsync");

      var oneNoteFolders = new HashSet<string>();

      var options    = new List<Option>();
      var uniqueHashSet = new HashSet<string>();

      // The token is tested with a separate delta call before use. An expired or rejected token
      // makes this false and the delta query runs without a token, i.e. a full listing.
      var exceptionHandled = synchronizationToken is { IsSet: true } && await IsTokenValidAsync(siteId, driveId, synchronizationToken);
      if (exceptionHandled)
      {
        SynchronizationToken = synchronizationToken;
        options.Add(GetQueryOption(SynchronizationToken, WellKnownDriveName.SharePoint));
      }

      // With a parent folder id, only the folder's children are listed and no delta is used. This
      // path serves containers that must be reprocessed after being recreated.
      if (!string.IsNullOrEmpty(parentFolderId))
      {
        await foreach (var item in _documentLibraryFeatureHelper.GetDriveChildrenAsync(_graphClient, siteId, driveId, parentFolderId))
        {
          yield return item;
        }        
      }
      else
      {
        bool isError = false;
        // A failure while listing with the token sets isError. A "resyncRequired" error is logged
        // and ends the stream; any other error also stops it, and the listing is then restarted
        // below without a token.
        await foreach (var item in AsyncHelper.AsyncEnumerableWithTry(GetIncrementalChangesAsync(options), exception => {
          isError = true;
          if (exception is ServiceException e && e.IsMatch("resyncRequired"))
          {
            _featureHelper.Logger.WarningWithSource(e, "throws exception", nameof(DocumentLibraryBackupFeature), nameof(GetIncrementalChangesAsync));
            return false;
          }
          return true;
        }, token ?? CancellationToken.None))
        {
          yield return item;
        }

        // Restarts with no options, giving a full listing. Items already yielded are not yielded
        // again because uniqueHashSet is shared with the first pass.
        if (isError)
        {
          await foreach (var item in GetIncrementalChangesAsync(null))
          {
            yield return item;
          }
        }
        
      }
      
      // Local iterator shared by both the token and no-token paths. It captures oneNoteFolders and
      // uniqueHashSet, so state persists across a restart within one outer call.
      async IAsyncEnumerable<DriveItem> GetIncrementalChangesAsync(List<Option> options)
      {
        var delta = await _graphClient.Sites[siteId].Drives[driveId].Root.Delta().Request(options).GetAsync(token ?? CancellationToken.None);

        foreach (var item in delta.CurrentPage)
        {
          // Need to track OneNote folders since their contents are not individually returned in delta queries
          if (item.Package?.Type == "oneNote")
          {
            // A OneNote package is recorded and not yielded. Its id is kept so that its
            // descendants can be recognised and skipped below.
            oneNoteFolders.Add(item.Id);
            continue;
          }

          // Don't return anything that came from within a OneNote folder, since OneNote ingestion uses the
          // Onenote API to get structured information
          if (oneNoteFolders.Contains(item.ParentReference.Id))
          {
            // The child's own id is added too, so grandchildren of a OneNote package are skipped
            // when they arrive later in the page order.
            oneNoteFolders.Add(item.Id);
            continue;
          }

          // HashSet.Add returns false for an id already seen in this listing, so each item is
          // yielded at most once per call.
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
          // failure mid-listing leaves SynchronizationToken pointing at the last page already
          // yielded.
          if (TrySetToken(delta, out var pageToken))
          {
            SynchronizationToken = pageToken;
          }

          delta = await delta.NextPageRequest.GetAsync(token ?? CancellationToken.None);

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
            if (oneNoteFolders.Contains(item.ParentReference.Id))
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
          SynchronizationToken = lastToken;
        }
      }
    }

    #endregion

    /// <summary>
    /// Execute operation of backup object to the file system on remote server.
    /// This method returns series of ResultBackupDriveItem
    ///
    /// Note: This is an asynchronous iterator (IAsyncEnumerable) which is available only in C# 8.0.
    /// The result of ExecuteDriveFileOnFileSystem() is directly iterated by await foreach statement.
    /// </summary>
    /// <param name="executeDriveItems"></param>
    /// <param name="taskDetails"></param>
    /// <param name="httpMessageHandler"></param>
    /// <returns></returns>
    private async IAsyncEnumerable<ResultBackupDriveItem> ExecuteDriveFileOnFileSystem(
      IEnumerable<DetailsBackupDriveItem> executeDriveItems, SharePointTaskDetails taskDetails, HttpMessageHandler httpMessageHandler)
    {
      ResultBackupDriveItem DeleteItem(DetailsBackupDriveItem deleteItem)
        => DeleteDriveItem(deleteItem, taskDetails);

      async ValueTask<StageBackupDriveItem> StoreItemToStageProvider(DetailsBackupDriveItem files)
        => await SaveFilesToFileSystem(files, taskDetails, httpMessageHandler);

      var itemList = executeDriveItems.ToList();

      // Items with action None are dropped here. Unknown is already excluded by the caller, so the
      // rest are Add, Update, Move, Rename or Undelete files.
      var dItems = itemList.Where(w => w.Action != Office365ChangeType.None && w.Action != Office365ChangeType.Delete).ToList();
      var removeDItems = itemList.Where(w => w.Action == Office365ChangeType.Delete).ToList();
      
      // Deletes run before any content is stored, and each result is yielded as soon as the
      // container is removed.
      foreach (var resultDriveItem in removeDItems.Select(DeleteItem))
      {
        if (resultDriveItem.BackedUp)
        {
          _featureHelper.PushDiagnosticData(
            taskDetails,
            deltaCounter: new DeltaCounter(1),
            counter: new Counter(1));
        }
        yield return resultDriveItem;
      }
      
      var listMetadataResults = await SendMetadataFiles(dItems, taskDetails.CancellationSource.Token);
      var splittedStored = await listMetadataResults.ToAsyncEnumerable().SelectAwait(StoreItemToStageProvider).ToListAsync();
      // CancellationToken.None is passed, so storing a staged batch is not interrupted by task
      // cancellation once staging finished.
      var resultSavedDriveItems = await StorageProvider.StoreObjectsAsync<StoreBackupDriveItem>(splittedStored, CancellationToken.None)
        .ToListAsync();

      var resultDriveItems = await SendConfirmationSavedFiles(resultSavedDriveItems, taskDetails.CancellationSource.Token);


      foreach (var resultDriveItem in resultDriveItems)
      {
        if (resultDriveItem.BackedUp)
        {
          _featureHelper.PushDiagnosticData(
            taskDetails,
            deltaCounter: new DeltaCounter(1),
            counter: new Counter(1));
        }

        
        yield return resultDriveItem;
      }
    }

    /// <summary>
    /// Execute operation of creating container on remote server
    /// </summary>
    private ResultBackupDriveItem ExecuteDriveFolderAction(ICollection<ProtectedObjectDetails> protectedObjects, DetailsBackupDriveItem decoratedDriveItem, SharePointTaskDetails taskDetails)
    {
      var createdContainer = new List<ProtectedObjectDetails>();

      try
      {
        var success = false;
        switch (decoratedDriveItem.Action)
        {
          case Office365ChangeType.None:

            _featureHelper.PushDiagnosticData(
              taskDetails,
              counter: new Counter(null, null, null, null, null, 1));

            return new ResultBackupDriveItem(decoratedDriveItem.DriveItem, decoratedDriveItem.Action, true);

          case Office365ChangeType.Add:
            decoratedDriveItem.LastVersion = _featureHelper.CreateContainer(taskDetails, decoratedDriveItem.Parent, decoratedDriveItem.DriveItem.Name,
              decoratedDriveItem.DriveItem.LastModifiedDateTime.Value.UtcDateTime.ToUnixTimeMilliseconds(), FileType.SHAREPOINT_LIB_DIRECTORY, decoratedDriveItem.DriveItem.Id);

            if (IsExists(decoratedDriveItem.LastVersion))
            {
              protectedObjects.Add(decoratedDriveItem.LastVersion);
              success = true;
            }

            break;

          case Office365ChangeType.Move:
          case Office365ChangeType.Rename:            
            // Container in database by our ID/Guid
            var lastVersionPath = $"{decoratedDriveItem.LastVersion.Path}/{decoratedDriveItem.LastVersion.Name}";
            // Descendants of the moved folder, ordered by number of "/" in the path so parents are
            // recreated before their children. Example: "/a/b" (2) comes before "/a/b/c" (3).
            // ToDictionary throws if two containers share a Guid.
            var subContainers = protectedObjects.Where(c => !c.Deleted && c.Path.StartsWith(lastVersionPath)).OrderBy(c => c.Path.Count(ch => ch == "/"[0])).ToDictionary(kvp => kvp.Guid, kvp => kvp); // Sort so we start with root
            

            // Remove existing container with ID/Guid
            var removeFolder = _featureHelper.RemoveContainer(taskDetails, decoratedDriveItem.LastVersion);
            if (removeFolder)
            {
              protectedObjects.Remove(decoratedDriveItem.LastVersion);

              // Check if folder with same parentId and name was previously deleted
              var deletedContainer =
                protectedObjects.SingleOrDefault(s =>
                  string.Equals(s.Name, decoratedDriveItem.DriveItem.Name, StringComparison.OrdinalIgnoreCase) &&
                  s.Parent.Guid == decoratedDriveItem.Parent.Guid);

              if (deletedContainer != null && deletedContainer.Deleted)
              {
                // Undelete container in database and set new ExternalSourceId
                decoratedDriveItem.LastVersion = _featureHelper.UpdateContainer(taskDetails, deletedContainer.Guid, ContainerState.Other,
                  decoratedDriveItem.DriveItem.Id);

                if (IsExists(decoratedDriveItem.LastVersion))
                {
                  protectedObjects.Add(decoratedDriveItem.LastVersion);
                  success = true;
                  createdContainer.Add(decoratedDriveItem.LastVersion);
                }
              }
              else
              {
                // Add new folder with ID/Guid
                decoratedDriveItem.LastVersion = _featureHelper.CreateContainer(taskDetails, decoratedDriveItem.Parent, decoratedDriveItem.DriveItem.Name,
                  decoratedDriveItem.DriveItem.LastModifiedDateTime.Value.UtcDateTime.ToUnixTimeMilliseconds(), FileType.SHAREPOINT_LIB_DIRECTORY, decoratedDriveItem.DriveItem.Id);

                createdContainer.Add(decoratedDriveItem.LastVersion);


                if (IsExists(decoratedDriveItem.LastVersion))
                {
                  protectedObjects.Add(decoratedDriveItem.LastVersion);

                  // Container guid to new container
                  Dictionary<string, ProtectedObjectDetails> currentDictionary = new Dictionary<string, ProtectedObjectDetails>
                  {
                    [decoratedDriveItem.LastVersion.Guid] = decoratedDriveItem.LastVersion
                  };

                  // Create sub containers for them since they don't have the parent id change
                  foreach (var (subContainerGuid, object1) in subContainers)

                  {
                    ProtectedObjectDetails parentContainer;

                    if (!currentDictionary.TryGetValue(object1.Parent.Guid, out parentContainer))
                    {
                      parentContainer = decoratedDriveItem.LastVersion;
                    }

                    var newContainer = _featureHelper.CreateContainer(taskDetails, parentContainer, object1.Name,
                      object1.LastVersion.LastWriteDate, FileType.SHAREPOINT_LIB_DIRECTORY,
                      object1.ExternalSourceId);

                    // A child whose creation failed is skipped. Its old record stays in
                    // protectedObjects, and its own children fall back to the moved folder as
                    // parent.
                    if (!IsExists(newContainer))
                    {
                      continue;
                    }

                    _featureHelper.Logger.Information(
                      "{DriveItemType} '{createdContainer.Name}', path '{Path}{PathSeparator}{Name}', action '{Action}' status 'succeeded'", DriveItemType.Folder, newContainer.Name, parentContainer.Path,
                      "/", parentContainer.Name, Office365ChangeType.Add);

                    protectedObjects.Remove(object1);
                    protectedObjects.Add(newContainer);
                    currentDictionary[subContainerGuid] = newContainer;
                    createdContainer.Add(newContainer);
                  }


                  success = true;
                }
              }
            }

            break;

          case Office365ChangeType.Delete:
            var deleteFolder = _featureHelper.RemoveContainer(taskDetails, decoratedDriveItem.LastVersion);
            if (deleteFolder)
            {
              protectedObjects.Remove(decoratedDriveItem.LastVersion);
              decoratedDriveItem.LastVersion.Deleted = true;
              // The container is put back flagged as deleted so later lookups in this run still
              // find it, for example when an Undelete arrives.
              protectedObjects.Add(decoratedDriveItem.LastVersion); // for recursive deletion
              var lastVersionPath = $"{decoratedDriveItem.LastVersion.Path}/{decoratedDriveItem.LastVersion.Name}";
              // Marks every descendant by path prefix only in memory. The prefix also matches
              // siblings whose name starts with the same text, e.g. "/x/ab" for "/x/a".
              foreach (var c in protectedObjects)
              {
                if (c.Path.StartsWith(lastVersionPath))
                {
                  c.Deleted = true;
                  _featureHelper.Logger.Information("{DriveItemType} '{Name}', path '{Path}', action '{Action}' status 'succeeded'",
                    DriveItemType.Folder, c.Name, c.Path, Office365ChangeType.Delete);
                }
              }

              success = true;
            }

            break;

          case Office365ChangeType.Undelete:
            // Undelete removed container

            var dettachContainer = protectedObjects.Remove(decoratedDriveItem.LastVersion);
            if (dettachContainer)
            {
              // Undelete container in database and set new ExternalSourceId
              decoratedDriveItem.LastVersion = _featureHelper.UpdateContainer(taskDetails, decoratedDriveItem.LastVersion.Guid, ContainerState.Other,
                decoratedDriveItem.DriveItem.Id);

              if (IsExists(decoratedDriveItem.LastVersion))
              {
                protectedObjects.Add(decoratedDriveItem.LastVersion);
                createdContainer.Add(decoratedDriveItem.LastVersion);
                success = true;
              }
            }

            break;
        }

        if (success)
        {
          _featureHelper.PushDiagnosticData(
            taskDetails,
            counter: new Counter(null, 1));
        }
        
        // createdContainer lists recreated or undeleted folders. The caller refetches their files.
        return new ResultBackupDriveItem(decoratedDriveItem.DriveItem, decoratedDriveItem.Action, success, containersToReProcess: createdContainer);
      }
      catch (SelridorTaskCanceledException)
      {
        throw;
      }
      catch (Exception exception)
      {
        _featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(ExecuteDriveFolderAction));
        _featureHelper.ErrorHandler.SetError(decoratedDriveItem.DriveItem.Id, exception);
        return new ResultBackupDriveItem(decoratedDriveItem.DriveItem, decoratedDriveItem.Action, false, decoratedDriveItem.MetadataResponse?.TempGuid);
      }
    }

    private async Task<DetailsBackupDriveItem> DecorateDriveItemWithActionAsync(ICollection<ProtectedObjectDetails> protectedObjects,
      SharePointTaskDetails taskDetails, DriveItem driveItem, Drive drive = null)
    {
      try
      {
        ProtectedObjectDetails parent;

        var action = Office365ChangeType.None;
        
        ProtectedObjectDetails lastVersion;

        // Get info about item based on ID

        if (driveItem.Root != null)
        {
          parent = protectedObjects
            .FirstOrDefault(protectedObject => protectedObject.Name == "documentlibraries" && !protectedObject.Deleted);
          
          // The drive root is matched to its container by drive id, not by the root item id. The
          // root item then takes the drive's name and id so it maps onto the drive container.
          lastVersion = protectedObjects
            .FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == drive?.Id && !protectedObject.Deleted);

          if (drive != null)
          {
            driveItem.Name = drive.Name;
            driveItem.Id = drive.Id;
          }

          if (taskDetails.Options.ForceFullBackup)
          {
            return new DetailsBackupDriveItem(driveItem, Office365ChangeType.Add, parent);
          }
        }
        else
        {
          // Falls back to the drive id when the parent is the drive root, whose container is keyed
          // by drive id.
          parent = protectedObjects
                     .FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == driveItem.ParentReference.Id && !protectedObject.Deleted) ??
                   protectedObjects.FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == driveItem.ParentReference.DriveId && !protectedObject.Deleted);

          if (taskDetails.Options.ForceFullBackup)
          {
            return new DetailsBackupDriveItem(driveItem, Office365ChangeType.Add, parent);
          }          

          if (driveItem.IsDriveFile())
          {
            // File versions come from the backup service by external id. The last one not deleted
            // is used as the current version.
            var lastVersions = await GetAllItemsByExternalSourceIdAsync(taskDetails, driveItem)
              .ToListAsync();

            lastVersion = lastVersions.LastOrDefault(v => !v.Deleted);
          }
          else
          {
            lastVersion = protectedObjects.FirstOrDefault(protectedObject => protectedObject.ExternalSourceId == driveItem.Id && !protectedObject.Deleted);
          }
        }

        if (IsDeleted(driveItem))
        {
          driveItem.AdditionalData ??= new Dictionary<string, object>();
          // Records the old path so it stays available once the container is gone. With no last
          // version this is "/".
          driveItem.AdditionalData["PathObjectDeleted"] = $"{lastVersion?.Path}/{lastVersion?.Name}";

          // A deletion of something never backed up leaves the action None.
          if (IsExists(lastVersion))
          {
            action = IsSynchronized(driveItem, lastVersion, parent) ? Office365ChangeType.None : Office365ChangeType.Delete;
          }
        }
        else
        {
          if (parent == null)
          {
            _featureHelper.Logger.Error("Parent '{ParentReferenceId}' not exists", driveItem.ParentReference.Id);
            // With no known parent the item can't be placed. Unknown makes it fail and be retried
            // next run.
            return new DetailsBackupDriveItem(driveItem, Office365ChangeType.Unknown, parent, lastVersion);
          }
          if (IsExists(lastVersion))
          {
            // The checks run in order, so a change in both place and name is treated as Move, not
            // Rename.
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
            // also sets LastVersion, so SaveFilesToFileSystem removes it before storing.
            lastVersion = protectedObjects.FirstOrDefault(c => c.Name == driveItem.Name && c.Parent.Guid == parent.Guid);
            // File or folder was added
            action = Office365ChangeType.Add;
          }
        }
        
        if (action == Office365ChangeType.None && driveItem.IsDriveFile())
        {
          _featureHelper.PushDiagnosticData(
            taskDetails,
            counter: new Counter(null, null, null, 1)
          );
        }

        return new DetailsBackupDriveItem(driveItem, action, parent, lastVersion);
      }
      catch (SelridorTaskCanceledException)
      {
        throw;
      }
      catch (Exception exception)
      {
        _featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(DecorateDriveItemWithActionAsync));
        _featureHelper.ErrorHandler.SetError(driveItem.Id, exception);
        return new DetailsBackupDriveItem(driveItem, Office365ChangeType.Unknown);
      }
    }

    private ResultBackupDriveItem DeleteDriveItem(DetailsBackupDriveItem deleteDriveItem, SharePointTaskDetails task)
    {
      try
      {
        var success = _featureHelper.RemoveContainer(task, deleteDriveItem.LastVersion);
        return new ResultBackupDriveItem(deleteDriveItem.DriveItem, deleteDriveItem.Action, success, deleteDriveItem.MetadataResponse?.TempGuid);

      }
      catch (Exception exception)
      {
        _featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(DeleteDriveItem));
        _featureHelper.ErrorHandler.SetError(deleteDriveItem.DriveItem.Id, exception);
        return new ResultBackupDriveItem(deleteDriveItem.DriveItem, deleteDriveItem.Action, false, deleteDriveItem.MetadataResponse?.TempGuid);
      }

    }
    

    private async Task<List<DetailsBackupDriveItem>> SendMetadataFiles(List<DetailsBackupDriveItem> decoratedDriveItemsList, CancellationToken cancellationToken)
    {
      try
      {
        // Several entries with one id keep only the one most recently modified. The others are
        // returned with invalid metadata so they are not staged.
        var tmp = decoratedDriveItemsList.GroupBy(g => g.DriveItem.Id).Select(s =>
        {
          var items = s.OrderByDescending(o => o.DriveItem.LastModifiedDateTime).ToArray();
          return new { Item = items[0], Duplicates = items[1..] };
        }).ToList();
        var results = tmp.SelectMany(s => s.Duplicates).Select(s =>
        {
          _featureHelper.Logger.Warning("Skip send metadata for duplicate {item}", s.DriveItem.Id);
          return new DetailsBackupDriveItem(s.DriveItem, s.Action, null, s.LastVersion, new FileMetadataResponse { IsValid = false });
        }).ToList();
        var decorateItems = tmp.Select(s => s.Item).ToList().ToDictionary(g => g.DriveItem.Id);


        var sendMetadataFiles = _selridorRestService.SendMetadataFilesAsync(decorateItems.Values
          .Select(file => new FileMetadataRequest(file.DriveItem.Id, file.DriveItem.Name, file.Parent.Guid, FileType.SHAREPOINT_LIB_FILE, string.Empty,
            file.DriveItem.LastModifiedDateTime.Value.UtcDateTime.ToUnixTimeMilliseconds(), string.IsNullOrEmpty(file.DriveItem.File.Hashes?.QuickXorHash)? file.LastVersion?.LastVersion?.QuickXorHash: file.DriveItem.File.Hashes?.QuickXorHash)).ToList(), cancellationToken);
        
        await foreach (var fileMetadataResponse in sendMetadataFiles)
        {
          // Indexing throws if the service answers for an id that was not sent. The catch then
          // marks every item in the batch failed.
          var file = decorateItems[fileMetadataResponse.ExternalSourceId];
          results.Add(
            new DetailsBackupDriveItem(file.DriveItem, file.Action, null, file.LastVersion, fileMetadataResponse)
          );
        }
        return results;
      }
      catch (SelridorTaskCanceledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        _featureHelper.Logger.Error(ex, "{FeatureName} --- {MethodName} has thrown an exception",
          nameof(DocumentLibraryBackupFeature), nameof(SendMetadataFiles));

        // On failure every item, duplicates included, is returned with invalid metadata, so none
        // is staged and all are kept for retry.
        return decoratedDriveItemsList.Select(s =>
        {
          _featureHelper.ErrorHandler.SetError(s.DriveItem.Id, ex);
          return new DetailsBackupDriveItem(s.DriveItem, s.Action, null, s.LastVersion, new FileMetadataResponse { IsValid = false });
        }).ToList();
      }
    }
    private async Task<StageBackupDriveItem> SaveFilesToFileSystem(DetailsBackupDriveItem decoratedDriveItem, SharePointTaskDetails taskDetails,
      HttpMessageHandler httpMessageHandler)
    {

      try
      {

        var metadata = decoratedDriveItem.MetadataResponse;
        if (metadata == null || !metadata.IsValid)
        {
          return new StageBackupDriveItem(decoratedDriveItem.DriveItem, decoratedDriveItem.Action, false,
            decoratedDriveItem.MetadataResponse?.TempGuid, decoratedDriveItem.MetadataResponse?.ProtectedObjectGuid);
        }

        // Removes the previous record of the file before the new content is staged.
        if (decoratedDriveItem.LastVersion?.ExternalSourceId != null)
        {
          _featureHelper.RemoveContainer(taskDetails, decoratedDriveItem.LastVersion);
        }

        // Empty files skip the download and are staged from Stream.Null.
        var fileContent =
          decoratedDriveItem.DriveItem.Size > 0
            ? GetDriveItemContentStream(taskDetails, taskDetails.SiteExternalSourceId, decoratedDriveItem.DriveItem, httpMessageHandler, taskDetails.CancellationSource.Token)
            : Stream.Null;

        await using (fileContent)
        {
          await StageProvider.SaveAsync(fileContent, decoratedDriveItem.MetadataResponse,
            decoratedDriveItem.DriveItem.File.Hashes?.QuickXorHash, taskDetails.CancellationSource.Token);

          _featureHelper.PushDiagnosticData(
            taskDetails,
            deltaCounter: new DeltaCounter(null, fileContent.Length));

          return new StageBackupDriveItem(
            decoratedDriveItem.DriveItem, 
            decoratedDriveItem.Action, 
            true, 
            decoratedDriveItem.MetadataResponse?.TempGuid,
            decoratedDriveItem.MetadataResponse?.ProtectedObjectGuid
          );
        }
      }
      catch (InvalidFileSizeException)
      {
        _featureHelper.Logger.Error("Files size don't match. File details: Name={DriveItemName}, TempGuid={TempGuid}, Id={DriveItemId}",
          decoratedDriveItem.DriveItem.Name, decoratedDriveItem.MetadataResponse?.TempGuid, decoratedDriveItem.DriveItem.Id);

        return new StageBackupDriveItem(
          decoratedDriveItem.DriveItem, 
          decoratedDriveItem.Action, 
          false, 
          decoratedDriveItem.MetadataResponse?.TempGuid,
          decoratedDriveItem.MetadataResponse?.ProtectedObjectGuid
        );
      }
      catch (HashMismatchException exception)
      {
        _featureHelper.Logger.Error(exception, "Hash mismatch for file: {Id}", decoratedDriveItem.DriveItem.Id);

        return new StageBackupDriveItem(
          decoratedDriveItem.DriveItem, 
          decoratedDriveItem.Action, 
          false, 
          decoratedDriveItem.MetadataResponse?.TempGuid,
          decoratedDriveItem.MetadataResponse?.ProtectedObjectGuid
        );
      }
      catch (DeviceOutOfSpaceException)
      {
        throw;
      }
      catch (SelridorTaskCanceledException)
      {
        throw;
      }
      catch (Exception exception)
      {
        _featureHelper.Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", nameof(DocumentLibraryBackupFeature), nameof(SaveFilesToFileSystem));

        _featureHelper.ErrorHandler.SetError(decoratedDriveItem.DriveItem.Id, exception);

        return new StageBackupDriveItem(
          decoratedDriveItem.DriveItem, 
          decoratedDriveItem.Action, 
          false, 
          decoratedDriveItem.MetadataResponse?.TempGuid,
          decoratedDriveItem.MetadataResponse?.ProtectedObjectGuid
        );
      }

    }

    private async Task<List<ResultBackupDriveItem>> SendConfirmationSavedFiles(
        List<StoreBackupDriveItem> resultSavedDriveItemsList,
        CancellationToken cancellationToken)
    {
      try
      {


        var tmpBackupItems = resultSavedDriveItemsList
          .Select(savedDriveItem =>
          {
            // Items that have a TempGuid or were backed up go to confirmation. Backed-up items
            // without a TempGuid get a null key and join the unconfirmed group.
            return !string.IsNullOrEmpty(savedDriveItem.TempGuid) || savedDriveItem.BackedUp
              ? new {Key = savedDriveItem.TempGuid, Value = savedDriveItem}
              : new {Key = (string) null, Value = savedDriveItem};
          })
            .ToLookup(k => k?.Key != null);

        var resultBackupDriveItems = tmpBackupItems[false]
          .Select(
            item =>
              new ResultBackupDriveItem(item.Value.DriveItem, item.Value.Action, item.Value.BackedUp, item.Value.TempGuid)
          )
        .ToList();

        var resultBackupDriveItemsToConfirmation = tmpBackupItems[true].Select(s => s.Value).ToList();

        var confirmationSaveFiles = resultBackupDriveItemsToConfirmation.Select(c => new ConfirmationSaveFileRequest
        {
          IsSuccess = c.BackedUp,
          ProtectedObjectGuid = c.Guid,
          ProtectedObjectVersionGuid = c.VersionGuid,
          ProtectedObjectTempGuid = c.TempGuid,
          IsNewFile = c.IsNewFile,
          FileSize = c.DriveItem.Size.GetValueOrDefault()
        }).ToList();

        await _selridorRestService.SendConfirmationSavedFilesToFileSystemAsync(confirmationSaveFiles, cancellationToken);



        var resultDriveItems = resultBackupDriveItemsToConfirmation
            .Select(s => new ResultBackupDriveItem(s.DriveItem, s.Action, s.BackedUp, s.TempGuid))
            .ToList();

        return resultBackupDriveItems.Concat(resultDriveItems).ToList();
      }
      catch (SelridorTaskCanceledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        _featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception",
          nameof(DocumentLibraryBackupFeature), nameof(SendConfirmationSavedFiles));

        return resultSavedDriveItemsList.Select(s =>
        {
          _featureHelper.ErrorHandler.SetError(s.DriveItem.Id, ex);
          return new ResultBackupDriveItem(s.DriveItem, s.Action, false, s.TempGuid);
        }).ToList();
      }
    }
    #region CheckUtils

    private async IAsyncEnumerable<ProtectedObjectDetails> GetAllItemsByExternalSourceIdAsync(SharePointTaskDetails task, DriveItem item)
    {
      var request = new ProtectedObjectUserSearchRequest { ExternalSourceIds = new[] { item.Id }, Types = new List<FileType> { FileType.SHAREPOINT_LIB_FILE } };
      await foreach(var v in _selridorRestService.GetAllProtectedObjectsAsync(request, 25, task.CancellationSource.Token))
      {
        yield return v;
      }
    }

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

    private bool IsMoved(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent) =>
      item.Id == lastVersion.ExternalSourceId && lastVersion.Parent.Guid != parent.Guid;

    private bool IsRenamed(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent) =>
      item.Id == lastVersion.ExternalSourceId && item.Name != lastVersion.Name;
    
    private bool IsSynchronized(DriveItem item, ProtectedObjectDetails lastVersion, ProtectedObjectDetails parent)
    {
      // Equal ids, names, deleted state and parent mean unchanged. A file must also keep the same
      // modification time in milliseconds; "item.Deleted != null == lastVersion.Deleted" compares
      // the deleted flags.
      if (item.Id == lastVersion.ExternalSourceId
          && item.Name == lastVersion.Name
          && item.Deleted != null == lastVersion.Deleted
          && (item.ParentReference.Id == parent.ExternalSourceId || item.ParentReference.DriveId == parent.ExternalSourceId)
          && lastVersion.Parent.Guid == parent.Guid)
      {
        if (item.Folder != null) //  Is folder
          return true;

        if (item.File != null) // Is file
        {
          // Uses FileSystemInfo time, while new containers use LastModifiedDateTime, so the two
          // times must agree to avoid repeat updates.
          return item.FileSystemInfo.LastModifiedDateTime.Value.UtcDateTime.ToUnixTimeMilliseconds() == lastVersion.LastVersion.LastWriteDate;
        }
      }

      return false;
    }

    #endregion

    #region Synchronization Token

    private IReadOnlyDictionary<string, SynchronizationToken> LoadSynchronizationTokens(SharePointTaskDetails task, IReadOnlyCollection<ProtectedObjectDetails> containers)
    {
      _featureHelper.Logger.Verbose("Optional properties from task: {OptionalProperties}", task.Settings.OptionalProperties);

      // Keys are the GlobalSynchronizationToken prefix plus a drive id. Tokens for drives without
      // a known container are dropped.
      var dictSynchronizationTokens = task.Settings.OptionalProperties.Where(dict => dict.Key.StartsWith(OptionalPropertiesNames.GlobalSynchronizationToken))
        .Select(optionalProperty =>
        {
          var (key, _) = optionalProperty;

          var globalToken = new SynchronizationToken(_featureHelper.Logger, task.Settings.OptionalProperties[key]);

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
              OptionalPropertiesNames.GlobalSynchronizationToken, task.Settings.OptionalProperties[key]);
          }

          return default;
        })
        .Where(x => x.Item1 != null)
        .ToDictionary(kvp => kvp.Item1, kvp => kvp.Item2);

      _featureHelper.Logger.Verbose("Synchronization tokens from task: {@DictSynchronizationTokens}", dictSynchronizationTokens);

      return dictSynchronizationTokens;
    }

    private SynchronizationToken GetGlobalSynchronizationTokenOrEmpty(string externalSourceId, IReadOnlyDictionary<string, SynchronizationToken> dictSynchronizationTokens)
    {
      var synchronizationToken = new SynchronizationToken(_featureHelper.Logger);
      if (dictSynchronizationTokens.ContainsKey(GlobalSynchronizationTokenKey(externalSourceId)))
      {
        synchronizationToken = dictSynchronizationTokens[OptionalPropertiesNames.GlobalSynchronizationToken + externalSourceId];
      }

      return synchronizationToken;
    }

    private async Task SendSynchronizationTokensAsync(IReadOnlyDictionary<string, SynchronizationToken> dictSynchronizationTokens, SharePointTaskDetails task)
    {
      _featureHelper.Logger.Verbose("Sending synchronization tokens {DictSynchronizationTokens}", dictSynchronizationTokens);

      if (await _selridorRestService.SendOptionalPropertiesAsync(task.Guid, dictSynchronizationTokens.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()), HttpMethod.Patch))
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

    private async Task<IEnumerable<DriveItem>> GetSourceAsync(IReadOnlyDictionary<string, DriveItem> unprotectedItems, SharePointTaskDetails taskDetails, string diveId, SynchronizationToken synchronizationToken, string parentFolderId = null)
    {
      var sourceItems = await GetIncrementalChangesAsync(taskDetails.SiteExternalSourceId, diveId, parentFolderId, synchronizationToken, taskDetails.CancellationSource.Token).ToListAsync(taskDetails.CancellationSource.Token);
      // Unprotected items deleted in this listing are not retried, because the delta already
      // carries their deletion.
      var deletedItemsId = sourceItems.Where(w => w.Deleted?.State == "deleted").Select(s => s.Id);

      var unprocessedItems = unprotectedItems.Values.Where(w => !deletedItemsId.Contains(w.Id));
      var drives = sourceItems.Count(x => x.IsDriveFile());
      var folders = sourceItems.Count(x => x.IsDriveFolder());
      _featureHelper.PushDiagnosticData(
        taskDetails,
        drives: drives,
        folders: folders);
      // Earlier failures follow the fresh items, so for the same id the fresh item comes first.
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
          if (unprotectedObjects.TryGetValue(backupDriveItem.DriveItem.Id, out var unprotectedItem))
          {
            // A retried item that succeeded now is removed from the service's unprotected list.
            // Only the id is sent, so the value is null.
            protectedItems.TryAdd(backupDriveItem.DriveItem.Id, null);
          }

          _featureHelper.Logger.Information("{FileType} '{DriveItemId}', action '{Action}', status 'completed'", backupDriveItem.DriveItem.File != null ? FileType.SHAREPOINT_LIB_FILE : FileType.SHAREPOINT_LIB_DIRECTORY, backupDriveItem.DriveItem.Id, backupDriveItem.Action);
        }
        else
        {
          var unprotectedItem = backupDriveItem.DriveItem;

          unprotectedItem.AdditionalData            ??= new Dictionary<string, object>();
          // The time of failure is stored for ordering retries. The action is kept for reference.
          unprotectedItem.AdditionalData[UnprotectedAtKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
          unprotectedItem.AdditionalData["Action"]         = backupDriveItem.Action;

          unprotectedItems.TryAdd(backupDriveItem.DriveItem.Id, backupDriveItem.DriveItem);

          _featureHelper.Logger.Information("{FileType} '{DriveItemId}', action '{Action}', status 'failed'", backupDriveItem.DriveItem.File != null ? FileType.SHAREPOINT_LIB_FILE : FileType.SHAREPOINT_LIB_DIRECTORY, backupDriveItem.DriveItem.Id, backupDriveItem.Action);
        }
      }

      return (unprotectedItems, protectedItems);
    }
    #endregion

    #region Graph Api provider

    private Stream GetDriveItemContentStream(SharePointTaskDetails taskDetails, string siteExternalSourceId, DriveItem item, HttpMessageHandler httpMessageHandler, CancellationToken? cancellationToken = default)
    {
      var downloadUrl = _driveItemProvider.GetDownloadUrl(siteExternalSourceId, item, cancellationToken);
      return new OneDriveReadOnlyAsyncStream(_featureHelper.Logger, _driveItemProvider, httpMessageHandler, item, siteExternalSourceId, downloadUrl);
    }

    #endregion

    #region Delta Helper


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

    /// <summary>
    /// None recurses into itself with None and never returns. Only SharePoint and OneDrive give an
    /// option, and null comes back when the token has neither part.
    /// </summary>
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
            if (token?.SkipToken != null)
            {
              return new QueryOption("token", token.SkipToken);
            }
            
            if (token?.DeltaToken != null)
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
    /// Prefers the skip token over the delta token, so a page that carries a next link is saved as
    /// a resume point inside the listing, and only the final page yields a delta token for the next
    /// run.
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

      token = new SynchronizationToken(_featureHelper.Logger)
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

      token = new SynchronizationToken(_featureHelper.Logger)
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
      string token = null;
      try
      {
        // The key is checked before the value is cast with "as string". A missing or non-string
        // value therefore leaves the token null rather than throwing.
        if (delta.AdditionalData.ContainsKey(oDataType) && (!string.IsNullOrWhiteSpace(oDataType)))
        {
          var odataLink = delta.AdditionalData[oDataType] as string;
          if (odataLink != null)
          {
            var tokenStartPosition = odataLink.IndexOf(TokenParameterName, StringComparison.Ordinal);
            if (tokenStartPosition > 0)
            {
              // Keeps everything after "token=" to the end of the link, so any query parameters
              // that follow it stay part of the stored token. Because the check is "> 0", a link
              // that starts with "token=" yields no token.
              token = odataLink.Remove(0, tokenStartPosition + TokenParameterName.Length);
            }
          }
        }
      }
      catch (Exception ex)
      {
        _featureHelper.Logger.Error("{@Method} has thrown an exception", method, ex);
      }

      return token;
    }
  }
}
