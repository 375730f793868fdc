/*
 * Turns a batch of mailbox message records into stage objects by fetching each message's content
 * and writing it to the staging area. Records whose metadata is invalid or whose event already
 * exists fail at once. The rest are exported in one batch call, through either the legacy EWS MIME
 * provider or the Graph provider depending on a feature toggle. Successful exports are saved one
 * at a time through StageProvider after waiting for staging capacity. The returned list lists
 * metadata failures first, then export failures, then saved or size-rejected items.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Akka.Actor;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Models;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Infrastructure.Statistics;
using JalveBex.Core.Office365.Services.FeatureHelper.Interfaces;
using Core.Office365.Exchange.Graph;
using JalveBex.Core.Office365.Providers.ExchangeOnline.Interfaces;
using JalveBex.Core.Office365.Providers.ExchangeOnline.Services;
using JalveBex.Core.Office365.Providers.FromCloud.Interfaces;
using JalveBex.Core.Office365.Providers.Graph;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Office365.Providers.StageProviders.Interfaces;
using Graph.Extensions;
using Microsoft.Graph.Models;

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature(IAkkaBackupFeatureTask task)
  : BackupFeatureAkkaBase<MailFolder, MessageItem>(task), IBackupTask
{
  protected override async Task<List<StageObject<MessageItem>>> SaveFilesToFileSystem(
            string folderName, string? protectedObjectName, string? protectedObjectId,
            List<(ProtectedObjectDetails ProtectedObjectDetails, MessageItem Data, Office365ChangeType Office365ChangeType,
            string? Parent, FileMetadataResponse? MetadataResponse, bool EventExist, Exception? Ex, bool SourceIsOnedrive)>?
            data)
  {
    var itemsWithoutMetadata = data.ToList();
    List<StageObject<MessageItem>> result = [];
    try
    {
      // A record fails here when its metadata response exists but is invalid, or when its event
      // already exists; these carry empty version identifiers and no path.
      var failedCreateMetadataItems = itemsWithoutMetadata.Where(w => w.MetadataResponse is { IsValid: false } || w.EventExist).ToList();
      foreach (var item in failedCreateMetadataItems)
      {
        Logger.Verbose("Save to filesystem is failed for {Message}", item.Data.Id);
        var failedStageObject =
                    new StageObject<MessageItem>(
                        item.ProtectedObjectDetails, item.Data, item.Office365ChangeType, null, item.Data.Id, false,
                        string.Empty, string.Empty, item.EventExist, item.Ex, string.Empty, false);
        result.Add(failedStageObject);
      }

      var itemsWithMetadata = itemsWithoutMetadata.Except(failedCreateMetadataItems).ToList();

      // Returning early here skips the export call when nothing is left to fetch.
      if (itemsWithMetadata.Count == 0)
      {
        return result;
      }

      foreach (var item in itemsWithMetadata)
      {
        Logger.Verbose("Start save to filesystem for {Message}", item.Data.Id);
      }

      // Both providers get the same id list and cancellation token, and their responses are
      // matched back to records by Id below.
      var objectsContents = _featureToggleManager.IsDisable(FeatureToggleId.GraphApi)
                ? await _ewsProviderLegacy.BatchGetMessagesMimeAsync(
                    itemsWithMetadata.Select(i => i.Data.Id).ToList(), task.CancellationSource.Token)
                : await _exchangeGraphProvider.ExportItemsAsync(
                    itemsWithMetadata.Select(i => i.Data.Id).ToList(), task.CancellationSource.Token);

      var failedItems = objectsContents.Where(w => !w.IsSuccess);

      // Failed responses are joined back to their input records by message id, so each failed
      // export becomes a failed stage object that still keeps its metadata identifiers.
      var itemsWithSuccessRequest = failedItems.Join(itemsWithMetadata, f => f.Id, i => i.Data.Id, (f, i) => i).
                ToList();

      // If the same id appears more than once on either side, the join yields one pair per match,
      // so a message could be saved more than once.
      var groupedItems = objectsContents.Where(w => w.IsSuccess)
                .Join(
                    itemsWithMetadata, i => i.Id, o => o.Data.Id, (b, i) => new { Response = b, Item = i })
                .ToList();

      foreach (var item in itemsWithSuccessRequest)
      {
        var failedStageObject =
                    new StageObject<MessageItem>(
                        item.ProtectedObjectDetails, item.Data, item.Office365ChangeType, null, item.Data.Id, false,
                        item.MetadataResponse?.ProtectedObjectGuid ?? string.Empty,
                        item.MetadataResponse?.ProtectedObjectVersionGuid ?? string.Empty,
                        item.EventExist, item.Ex, string.Empty, item.SourceIsOnedrive);
        result.Add(failedStageObject);
      }

      foreach (var item in groupedItems)
      {
        // The byte count of the exported content is stored as a long under "size", so 2048 bytes
        // of content give 2048L.
        item.Item.Data.AdditionalData["size"] = (long)item.Response.Content.Length;
        string? path = null;
        var saveFailed = false;
        var itemContentLength = item.Response.Content.Length;
        // Empty content is replaced by Stream.Null, so the save reads nothing instead of wrapping
        // a zero-length buffer.
        await using (Stream contentStream = itemContentLength > 0
                          ? new MemoryStream(item.Response.Content)
                          : Stream.Null)
        {
          try
          {
            // Each save first waits until staging is ready, using the configured retry time.
            await _cloudRestService.WaitForStagingAsync(
                        "ExchangeMailboxBackupFeature", "SaveFilesToFileSystem", Configuration.RetryTime,
                        task.CancellationSource.Token);
            // A missing metadata response throws here, and only InvalidFileSizeException is caught
            // inside the loop, so this reaches the outer handler and fails the whole batch.
            ArgumentNullException.ThrowIfNull(item.Item.MetadataResponse, "item.Item.MetadataResponse");
            await StageProvider.SaveAsync(contentStream, item.Item.MetadataResponse, task.CancellationSource.Token);
            // The path is set only after SaveAsync returns, so a failed save leaves it null and
            // the stage object gets an empty path.
            path = StageProvider.GetStageFilename(
                        item.Item.MetadataResponse.ProtectedObjectGuid,
                        item.Item.MetadataResponse.ProtectedObjectVersionGuid);
          }
          catch (InvalidFileSizeException invalidFileSize)
          {
            Logger.Error(
                "Files size don't match. File details: Name={DataMessageId}.eml, TempGuid={DataMetadataResponseTempFileName}, Id={DataMessageId}",
                item.Item.Data.Id, item.Item.MetadataResponse?.ProtectedObjectVersionGuid, item.Item.Data.Id);
            // The size mismatch is recorded against the message id, and the item is added as
            // failed instead of as saved.
            ErrorHandler.SetError(item.Item.Data.Id, invalidFileSize);
            saveFailed = true;
            var failedStageObject =
                        new StageObject<MessageItem>(
                            item.Item.ProtectedObjectDetails, item.Item.Data, item.Item.Office365ChangeType, null,
                            item.Item.Data.Id, false,
                            item.Item.MetadataResponse?.ProtectedObjectGuid ?? string.Empty,
                            item.Item.MetadataResponse?.ProtectedObjectVersionGuid ?? string.Empty,
                            item.Item.EventExist, item.Item.Ex, string.Empty, false);
            result.Add(failedStageObject);
          }

          // Progress is advanced by the content length whether or not the save succeeded; the
          // returned task is not awaited.
          _ = _featureHelper.SetProgress(task, itemContentLength);

          Logger.Verbose("Finish save to filesystem for {Message}", item.Item.Data.Id);
          var stageObject =
                      new StageObject<MessageItem>(
                          item.Item.ProtectedObjectDetails, item.Item.Data, item.Item.Office365ChangeType, null,
                          item.Item.Data.Id, true,
                          item.Item.MetadataResponse?.ProtectedObjectGuid ?? string.Empty,
                          item.Item.MetadataResponse?.ProtectedObjectVersionGuid ?? string.Empty,
                          item.Item.EventExist, item.Item.Ex, path ?? string.Empty, false);
          // A save whose size check failed was already added above as failed.
          if (!saveFailed)
          {
            result.Add(stageObject);
          }
        }
      }

      return result;
    }
    catch (Exception ex) when (!ex.ShouldInterruptTask())
    {
      Logger.ErrorWithSource(ex, "has thrown an exception");
      // Every input record is marked failed, including ones already handled above, and the partial
      // result list is dropped in favor of this one.
      foreach (var item in itemsWithoutMetadata)
      {
        ErrorHandler.SetError(item.Data.Id, ex);
      }

      return itemsWithoutMetadata.Select(
                s => new StageObject<MessageItem>(
                    s.ProtectedObjectDetails, s.Data, s.Office365ChangeType, null, s.Data.Id, false,
                    s.MetadataResponse?.ProtectedObjectGuid ?? string.Empty,
                    s.MetadataResponse?.ProtectedObjectVersionGuid ?? string.Empty, s.EventExist, ex,
                    string.Empty, false))
                .ToList();
    }
  }
}
