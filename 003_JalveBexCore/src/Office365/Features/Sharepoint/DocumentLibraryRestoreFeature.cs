using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.SharePointProvider;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Site = Microsoft.Graph.Site;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    /// <summary>
    /// Restores backed-up files and folders of a site's document libraries, as the document library
    /// backup wrote them: below its top container one container per library (named as its drive),
    /// then one per folder, and the files. Each goes back to the same place in the library of the same
    /// name (made when the site has none), or below the task's path ("library/folder..."), or, for a
    /// team's channel, into the given drive. Folders are found by name or made; a file that is there is
    /// left as it is unless the task overwrites.
    /// </summary>
    public sealed class DocumentLibraryRestoreFeature : IAsyncDisposable
    {
        private readonly GraphServiceClient _graphClient;
        private readonly ISharePointProvider _sharePointProvider;
        private readonly IPublicCloudRestService _cloudRestService;
        private readonly IStageProvider _stageProvider;
        private readonly FeatureHelper _featureHelper;
        private readonly DocumentLibraryFeatureHelper _documentLibraryFeatureHelper;
        private readonly bool _withTeamChannel;

        /// <summary>The children of each destination folder read or made so far, by the folder's id.</summary>
        private readonly Dictionary<string, List<DriveItem>> _children = new();

        public DocumentLibraryRestoreFeature(GraphServiceClient graphClient, ISharePointProvider sharePointProvider,
            IPublicCloudRestService cloudRestService, IStageProvider stageProvider, OneDriveUploadSessionHandler uploadSessionHandler,
            FeatureHelper featureHelper, DocumentLibraryFeatureHelper documentLibraryFeatureHelper, bool withTeamChannel = false)
        {
            _graphClient = graphClient;
            _sharePointProvider = sharePointProvider;
            _cloudRestService = cloudRestService;
            _stageProvider = stageProvider;
            _featureHelper = featureHelper;
            _documentLibraryFeatureHelper = documentLibraryFeatureHelper;
            _withTeamChannel = withTeamChannel;
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The objects the task names: a file alone, a library or folder with everything below it, or
        /// every library below a container above them (the site's). With a drive, everything goes into
        /// that drive below the task's path.
        /// </summary>
        public async Task RestoreDocumentLibrariesAsync(ISharePointCloudTask task, string driveId = null)
        {
            var token = task.CancellationSource.Token;
            var siteId = task.SiteStatus?.SiteId ?? task.SiteExternalSourceId;
            var site = await _sharePointProvider.GetSiteByIdAsync(siteId, token) ?? throw new SiteNotFoundException(siteId);

            var folders = new Dictionary<string, (ProtectedObjectDetails Folder, string[] Path)>();
            var files = new Dictionary<string, (ProtectedObjectDetails File, string[] Path)>();
            foreach (var guid in task.Options.IncludeInRestore.Distinct())
            {
                var included = await _cloudRestService.GetProtectedObjectWithPathAsync(guid, task.Options.PointInTime, token);
                if (included == null)
                {
                    _featureHelper.Logger.Error("Agent could not found item '{@Guid}' in database. Please contact your administrator", guid);
                    continue;
                }

                if (included.Type is ProtectedObjectType.SHAREPOINT_LIB_FILE)
                {
                    files.TryAdd(included.Guid, (included, RelativePath(await GetLibrariesRootAsync(included, token), included)));
                    continue;
                }

                // A container above the libraries stands for the libraries' top container below it.
                var roots = included.Type is ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY
                    ? new List<ProtectedObjectDetails> { await GetLibrariesRootAsync(included, token) }
                    : await _cloudRestService.GetProtectedObjectsChildrenAsync(included.Guid, task.Options.Deleted, FilterObjects.Containers, token)
                        .Where(child => child.Type is ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY)
                        .Select(child =>
                        {
                            child.Path ??= $"{included.Path?.TrimEnd('/')}/{included.Name}";
                            return child;
                        })
                        .ToListAsync(token);
                foreach (var root in roots)
                {
                    var top = included.Type is ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY ? included : root;
                    await foreach (var folder in _featureHelper.GetSynchronizedContainersAsync(top, ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY,
                                       task.Options.Deleted, token: token))
                    {
                        var path = RelativePath(root, folder);
                        if (path.Length > 0)
                        {
                            folders.TryAdd(folder.Guid, (folder, path));
                        }
                    }

                    await foreach (var file in _featureHelper.GetSynchronizedContainersAsync(top, ProtectedObjectType.SHAREPOINT_LIB_FILE,
                                       task.Options.Deleted, token: token))
                    {
                        files.TryAdd(file.Guid, (file, RelativePath(root, file)));
                    }
                }
            }

            _featureHelper.SetProgress(task, totalObjects: files.Count, totalDirectories: folders.Count);
            var drives = await _documentLibraryFeatureHelper.GetAllRootDrivesAsync(_sharePointProvider, site.Id, token).ToListAsync(token);

            foreach (var (folder, path) in folders.Values.OrderBy(f => f.Path.Length))
            {
                try
                {
                    var (destinationDriveId, destinationPath) = await DestinationAsync(task, site, drives, driveId, path);
                    var (_, existed) = await EnsureFolderAsync(site.Id, destinationDriveId, destinationPath, token);
                    _featureHelper.SetProgress(task, diagnosticsCounter: existed ? new Counter(skippedDirectories: 1) : new Counter(successfulDirectories: 1));
                }
                catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
                {
                    _featureHelper.Logger.Error(ex, "{FileType} '{Name}', action 'Restore', status 'failed'", folder.Type, folder.Name);
                    _featureHelper.ErrorHandler.SetError(folder.Guid, ex);
                }
            }

            foreach (var (file, path) in files.Values)
            {
                try
                {
                    var (destinationDriveId, destinationPath) = await DestinationAsync(task, site, drives, driveId, path);
                    await RestoreFileAsync(task, site.Id, destinationDriveId, destinationPath, file);
                }
                catch (Exception ex) when (!TaskStateHandler.ShouldInterruptTask(ex))
                {
                    _featureHelper.Logger.Error(ex, "{FileType} '{Name}', action 'Restore', status 'failed'", file.Type, file.Name);
                    _featureHelper.ErrorHandler.SetError(file.Guid, ex);
                }
            }
        }

        /// <summary>
        /// Uploads the staged file to the path in the drive, whose folders are found or made first;
        /// restored in place, the server keeps the id of the file made anew.
        /// </summary>
        private async Task RestoreFileAsync(ISharePointCloudTask task, string siteId, string driveId, string[] path,
            ProtectedObjectDetails file)
        {
            var token = task.CancellationSource.Token;
            var (parentId, _) = await EnsureFolderAsync(siteId, driveId, path[..^1], token);
            var existing = _children[parentId].FirstOrDefault(child => child.File != null &&
                                                                      string.Equals(child.Name, path[^1], StringComparison.OrdinalIgnoreCase));
            if (existing != null && !task.Options.Overwrite)
            {
                _featureHelper.Logger.Information("{FileType} '{Name}', action 'Restore', status 'skipped'", file.Type, file.Name);
                _featureHelper.SetProgress(task, diagnosticsCounter: new Counter(skippedObjects: 1, skippedSize: file.LastVersion.FileSize));
                return;
            }

            var record = new ProtectedObjectVersionListRecord(file);
            try
            {
                await using var stream = await _stageProvider.GetReadStreamAsync(new GuidStreamParameters(record.ParentGuid, record.Guid), token);
                var uploaded = await _sharePointProvider.CreateFileAsync(siteId, driveId, string.Join('/', path), stream, token);
                _children[parentId].RemoveAll(child => child.Id == existing?.Id);
                _children[parentId].Add(uploaded);

                if (uploaded.Id != (file.NewExternalSourceId ?? file.ExternalSourceId))
                {
                    await _cloudRestService.UpdateProtectedObjectAsync(file.Guid,
                        new ProtectedObjectsPatchRequest { NewExternalSourceId = uploaded.Id }, token);
                }

                _featureHelper.Logger.Information("{FileType} '{Name}', action 'Restore', status 'completed'", file.Type, file.Name);
                _featureHelper.SetProgress(task, uploaded.Size ?? stream.Length, diagnosticsCounter: new Counter(successfulObjects: 1));
            }
            finally
            {
                _stageProvider.FinishWithStream(record.Guid);
            }
        }

        /// <summary>
        /// The drive and the folders in it that a backed-up path ("library/folder/.../name") goes to.
        /// A team channel's path already names the channel's folder, which the backed-up path holds
        /// below the library too.
        /// </summary>
        private async Task<(string DriveId, string[] Path)> DestinationAsync(ISharePointCloudTask task, Site site, List<Drive> drives,
            string driveId, string[] path)
        {
            var taskPath = (task.Options.Path ?? string.Empty).Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
            var below = path[Math.Min(path.Length, _withTeamChannel && taskPath.Length > 0 ? 2 : 1)..];
            if (driveId != null)
            {
                return (driveId, taskPath.Concat(below).ToArray());
            }

            if (taskPath.Length > 0)
            {
                return (await GetOrCreateLibraryAsync(task, site, drives, taskPath[0]), taskPath[1..].Concat(below).ToArray());
            }

            return (await GetOrCreateLibraryAsync(task, site, drives, path[0]), below);
        }

        /// <summary>The drive of the site's library of that name, made when the site has none.</summary>
        private async Task<string> GetOrCreateLibraryAsync(ISharePointCloudTask task, Site site, List<Drive> drives, string name)
        {
            var drive = drives.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (drive != null)
            {
                return drive.Id;
            }

            var token = task.CancellationSource.Token;
            await _sharePointProvider.CreateDocumentListAsync(site.Id, name, null, site.WebUrl, token);
            drives.Clear();
            drives.AddRange(await _documentLibraryFeatureHelper.GetAllRootDrivesAsync(_sharePointProvider, site.Id, token).ToListAsync(token));
            return drives.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Id
                   ?? throw new DocumentLibraryDiskListNotFoundException($"The library '{name}' of site '{site.WebUrl}' was not found after it was made.");
        }

        /// <summary>
        /// The id of the folder at the path in the drive (the drive's id for its root), each folder on
        /// the way found by name or made; and whether the last one was there already.
        /// </summary>
        private async Task<(string Id, bool Existed)> EnsureFolderAsync(string siteId, string driveId, string[] path, CancellationToken token)
        {
            var parentId = driveId;
            var existed = true;
            foreach (var name in path)
            {
                var children = await GetChildrenAsync(siteId, driveId, parentId, token);
                var folder = children.FirstOrDefault(child => child.Folder != null &&
                                                              string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
                existed = folder != null;
                if (folder == null)
                {
                    var parent = _graphClient.Sites[siteId].Drives[driveId];
                    var request = parentId == driveId ? parent.Root.Children.Request() : parent.Items[parentId].Children.Request();
                    folder = await request.AddAsync(new DriveItem
                    {
                        Name = name,
                        Folder = new Folder(),
                        AdditionalData = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "fail" }
                    }, token);
                    children.Add(folder);
                    _children[folder.Id] = new List<DriveItem>();
                }

                parentId = folder.Id;
            }

            await GetChildrenAsync(siteId, driveId, parentId, token);
            return (parentId, existed);
        }

        private async Task<List<DriveItem>> GetChildrenAsync(string siteId, string driveId, string folderId, CancellationToken token)
        {
            if (!_children.TryGetValue(folderId, out var children))
            {
                children = await _documentLibraryFeatureHelper.GetDriveChildrenAsync(_graphClient, siteId, driveId, folderId, token).ToListAsync(token);
                _children[folderId] = children;
            }

            return children;
        }

        /// <summary>
        /// The libraries' top container: the highest library container above the object (the object
        /// itself for the top container), each with its Path.
        /// </summary>
        private async Task<ProtectedObjectDetails> GetLibrariesRootAsync(ProtectedObjectDetails included, CancellationToken token)
        {
            var root = included.Type is ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY ? included : null;
            var current = included;
            while (!string.IsNullOrEmpty(current.ParentGuid))
            {
                var parent = await _cloudRestService.GetProtectedObjectWithPathAsync(current.ParentGuid, null, token);
                if (parent?.Type is not ProtectedObjectType.SHAREPOINT_LIB_DIRECTORY)
                {
                    break;
                }

                root = current = parent;
            }

            return root ?? throw new InvalidOperationException($"'{included.Name}' is not in a document library");
        }

        /// <summary>The names from below the libraries' top container down to the object, e.g. Documents/Policies/travel.txt.</summary>
        private static string[] RelativePath(ProtectedObjectDetails root, ProtectedObjectDetails item)
        {
            var rootPath = $"{root.Path?.TrimEnd('/')}/{root.Name}";
            var itemPath = $"{item.Path?.TrimEnd('/')}/{item.Name}";
            return itemPath.Length > rootPath.Length
                ? itemPath[rootPath.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();
        }
    }
}
