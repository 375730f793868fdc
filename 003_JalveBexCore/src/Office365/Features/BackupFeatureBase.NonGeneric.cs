using System.Text;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO.Feature;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Newtonsoft.Json;
using Serilog;
using FileMetadataRequest = JalveBex.Core.Selridor.DTO.Request.FileMetadataRequest;

namespace JalveBex.Core.Office365.Features;

/// <summary>
/// Backup of items that the source gives whole, not as changes (contact lists, the parts of a
/// team): each run compares them with the live objects of the container and sends what is new or
/// changed, as JSON, through metadata, staging and confirmation; objects whose item is gone are
/// deleted. A task makes such a feature through <see cref="BackupFactory{T}"/> and calls its own
/// methods; it is not run as a feature of its own.
/// </summary>
public abstract partial class BackupFeatureBase : IBackupTask
{
    public delegate T BackupFactory<out T>(string taskGuid, IMSGraphProvider graphProvider,
        IPublicCloudRestService restService, FeatureHelper featureHelper, IStageProvider stageProvider)
        where T : BackupFeatureBase;

    protected readonly IStageProvider _stageProvider;
    protected readonly FeatureHelper _featureHelper;
    protected readonly IPublicCloudRestService _restService;

    protected BackupFeatureBase(IStageProvider stageProvider, FeatureHelper featureHelper, IPublicCloudRestService restService)
    {
        _stageProvider = stageProvider;
        _featureHelper = featureHelper;
        _restService = restService;
    }

    protected ILogger Logger => _featureHelper.Logger;

    /// <summary>
    /// Backs up the items into the container as objects of the type: an item without a live object
    /// is added, one whose modification time differs from its object's last version is updated, an
    /// object whose item is gone is deleted; the rest are left. createFileMetadata gets each item as
    /// its <see cref="DetailsBackup{TSource}"/>.
    /// </summary>
    protected async Task<List<ResultBackup<T>>> BackupItemsAsync<T>(ICloudTask cloudTask, ProtectedObjectDetails container,
        string name, ProtectedObjectType type, IReadOnlyCollection<BackupItem<T>> items,
        Func<IExternalSource, ProtectedObjectDetails, ProtectedObjectType, FileMetadataRequest> createFileMetadata,
        FilterObjects filterObjects)
        where T : class
    {
        var token = cloudTask.CancellationSource.Token;
        var protectedObjects = await _restService.GetProtectedObjectsChildrenAsync(container.Guid, false, filterObjects, token)
            .Where(o => !o.Deleted && o.Type == type)
            .ToListAsync(token);
        var sourceIds = items.Select(i => i.ExternalSourceId).ToHashSet();

        foreach (var gone in protectedObjects.Where(o => !sourceIds.Contains(o.NewExternalSourceId ?? o.ExternalSourceId)))
        {
            var deleted = await _restService.DeleteProtectedObjectAsync(gone.Guid, token);
            Logger.Information("{Name} '{ExternalSourceId}', action '{Action}', status {Status}", name, gone.ExternalSourceId,
                Office365ChangeType.Delete, deleted ? "completed" : "failed");
        }

        var changed = items
            .Select(item => (item, last: protectedObjects.LastOrDefault(o => (o.NewExternalSourceId ?? o.ExternalSourceId) == item.ExternalSourceId)))
            .Where(x => x.last == null || cloudTask.Options.ForceFullBackup || x.item.LastModificationTime != x.last.LastVersion?.LastWriteDate)
            .Select(x => new DetailsBackup<T>(x.item.ItemSource, x.last == null ? Office365ChangeType.Add : Office365ChangeType.Update,
                x.item.ExternalIdSelector, x.last?.Guid, x.last?.LastVersion?.Guid))
            .ToList();

        _featureHelper.SetProgress(cloudTask, totalObjects: changed.Count);
        var results = new List<ResultBackup<T>>();
        foreach (var chunk in changed.Chunk(25))
        {
            results.AddRange(await BackupChunkAsync(cloudTask, container, name, type, chunk, createFileMetadata));
        }

        return results;
    }

    /// <summary>
    /// One metadata call and one confirmation call for the chunk; an item that fails is counted
    /// and its error kept, the others go on.
    /// </summary>
    private async Task<List<ResultBackup<T>>> BackupChunkAsync<T>(ICloudTask cloudTask, ProtectedObjectDetails container,
        string name, ProtectedObjectType type, IReadOnlyCollection<DetailsBackup<T>> chunk,
        Func<IExternalSource, ProtectedObjectDetails, ProtectedObjectType, FileMetadataRequest> createFileMetadata)
        where T : class
    {
        var token = cloudTask.CancellationSource.Token;
        var byId = chunk.ToDictionary(d => d.ExternalSourceId);
        var staged = new List<StageBackup<T>>();
        try
        {
            var requests = chunk.Select(d => createFileMetadata(d, container, type)).ToList();
            await foreach (var response in _restService.SendMetadataFilesAsync(requests, token))
            {
                if (response.ExternalSourceId == null || !byId.Remove(response.ExternalSourceId, out var details))
                {
                    continue;
                }

                staged.Add(await StageAsync(details, response, token));
            }
        }
        catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
        {
            Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", GetType().Name, nameof(BackupItemsAsync));
            foreach (var details in byId.Values)
            {
                _featureHelper.ErrorHandler.SetError(details.ExternalSourceId, exception);
            }
        }

        staged.AddRange(byId.Values.Select(d => new StageBackup<T>(d.Item, d.Action, false, d.ExternalIdSelector, null, null)));

        var confirmations = staged.Where(s => !string.IsNullOrEmpty(s.VersionGuid)).Select(s => s.ToConfirmationSaveFileRequest()).ToList();
        var notFound = confirmations.Count == 0 ? [] : await _restService.SendConfirmationSavedFilesToFileSystemAsync(confirmations, token);

        var results = new List<ResultBackup<T>>();
        foreach (var stage in staged)
        {
            var backedUp = stage.BackedUp && !notFound.Contains(stage.VersionGuid);
            if (backedUp)
            {
                _featureHelper.SetProgress(cloudTask, transferSize: stage.Size, diagnosticsCounter: new Counter(successfulObjects: 1));
                _featureHelper.ErrorHandler.ClearError(stage.ExternalSourceId);
            }

            Logger.Information("{Name} '{ExternalSourceId}', action '{Action}', status {Status}", name, stage.ExternalSourceId,
                stage.Action, backedUp ? "completed" : "failed");
            results.Add(new ResultBackup<T>(stage.Item, stage.Action, backedUp, stage.Size));
        }

        return results;
    }

    /// <summary>
    /// The item's JSON is staged as the new version the server gave.
    /// </summary>
    private async Task<StageBackup<T>> StageAsync<T>(DetailsBackup<T> details, Selridor.DTO.Response.FileMetadataResponse response,
        CancellationToken token)
        where T : class
    {
        if (!response.IsValid)
        {
            return new StageBackup<T>(details.Item, details.Action, false, details.ExternalIdSelector, response.ProtectedObjectGuid,
                response.ProtectedObjectVersionGuid);
        }

        try
        {
            var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(details.Item));
            await using var stream = new MemoryStream(content);
            await _stageProvider.SaveAsync(stream, response, token);
            return new StageBackup<T>(details.Item, details.Action, true, details.ExternalIdSelector, response.ProtectedObjectGuid,
                response.ProtectedObjectVersionGuid, content.Length,
                _stageProvider.GetStageFilename(response.ProtectedObjectGuid, response.ProtectedObjectVersionGuid));
        }
        catch (Exception exception) when (!TaskStateHandler.ShouldInterruptTask(exception))
        {
            Logger.Error(exception, "{FeatureName} --- {MethodName} has thrown an exception", GetType().Name, nameof(StageAsync));
            _featureHelper.ErrorHandler.SetError(details.ExternalSourceId, exception);
            return new StageBackup<T>(details.Item, details.Action, false, details.ExternalIdSelector, response.ProtectedObjectGuid,
                response.ProtectedObjectVersionGuid);
        }
    }
}
