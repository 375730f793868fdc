/*
 * Stages a batch of Exchange mail messages to local storage for backup and reports each one as a
 * StageObject marked saved or not saved. Entries with invalid metadata or over the size limit are
 * marked not saved without fetching. The rest are fetched in one batch, from the legacy EWS
 * provider or the Graph provider depending on a feature toggle. Successful downloads are written
 * through StageProvider, and progress is reported per message. Any other unexpected error that
 * does not interrupt the task marks every input entry as failed.
 */
using System.Collections.Concurrent;
using Autofac;


using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Office365.Providers.StageProviders;
using Microsoft.Exchange.WebServices.Data;
using System.IO.Abstractions;
using System.Linq.Expressions;
using JalveBex.Core.Cloud;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Models;
using Polly;
using Polly.Retry;
using Serilog;
using JalveBex.Core.Infrastructure.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalveBex.Core.Selridor.DTO.Request;

namespace JalveBex.Core.Office365.Features.Exchange
{
    internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<Microsoft.Graph.MailFolder, MessageItem>, IBackupTask
    {
        /// <summary>
        /// Entries whose id is missing from the batch response get no StageObject at all. Failures
        /// keep the original exception from the input tuple, except in the size-mismatch and
        /// outer-catch paths.
        /// </summary>
        protected async Task<IReadOnlyCollection<StageObject<MessageItem>>> SaveFilesToFileSystem(Tasks.ICloudTask task,
            List<(ProtectedObjectDetails ProtectedObjectFile, MessageItem Data, Office365ChangeType Office365ChangeType, string SharedMailbox, FileMetadataResponse? MetadataResponse, bool ExceedsSizeLimit, Exception? Exception, bool IsRest)> data)
        {
            // Works on a copy so that Except below compares against the list of skipped entries.
            // Value-tuple equality decides which entries match.
            var result = data.ToList();
            var files = new List<StageObject<MessageItem>>();
            try
            {
                // A null MetadataResponse does not match the property pattern, so such entries are
                // not skipped here and go on to download.
                var noDownloadPath = data.Where(i => i.MetadataResponse is { IsValid: false } || i.ExceedsSizeLimit).ToList();

                foreach (var item in noDownloadPath)
                {
                    Logger.Verbose("Save to filesystem is failed for {Message}", item.Data.Id);
                    // Skipped entries get empty object and version guids and the not-downloaded
                    // flag, even when metadata exists.
                    var stageObject = new StageObject<MessageItem>(item.ProtectedObjectFile, item.Data,
                        item.Office365ChangeType, null, item.Data.Id, false, string.Empty, string.Empty,
                        item.ExceedsSizeLimit,
                        item.Exception, string.Empty);
                    files.Add(stageObject);
                }

                // Except also collapses duplicate tuples, so a repeated entry is fetched and
                // reported once.
                var hasDownloadPath = result.Except(noDownloadPath).ToList();
                // Returning here avoids a batch call with an empty id list when every entry was
                // skipped.
                if (hasDownloadPath.Count == 0)
                {
                    return files;
                }

                foreach (var message in hasDownloadPath)
                {
                    Logger.Verbose("Start save to filesystem for {Message}",
                        message.Data.Id);
                }

                List<MessagesBytesResponse> batchResults;
                // The legacy EWS provider is used when the LegacyExchangeProvider toggle is
                // disabled. Otherwise the Graph export is used. Both return one response per id,
                // matched back by Id.
                if (_featureToggleManager.IsDisable(FeatureToggleId.LegacyExchangeProvider))
                {
                    batchResults = await _ewsProviderLegacy
                        .BatchGetMessagesMimeAsync(hasDownloadPath.Select(s => s.Data.Id).ToList(),
                            task.CancellationSource.Token);
                }
                else
                {
                    batchResults = await _exchangeGraphProvider.ExportItemsAsync(
                        hasDownloadPath.Select(s => s.Data.Id).ToList(), task.CancellationSource.Token);
                }

                var itemsError = batchResults.Where(w => !w.IsSuccess);
                // Pairs each failed response with its input entry by message id. The result keeps
                // the input tuple and drops the response.
                var joinedResults = itemsError.Join(hasDownloadPath, i => i.Id, o => o.Data.Id,
                    (_, s) => s);

                foreach (var (protectedObjectFile, data1, office365ChangeType, sharedMailbox, metadataResponse,
                             exceedsSizeLimit, exception, rest) in joinedResults)
                {
                    // Unlike skipped entries, failed downloads keep the metadata guids when they
                    // are present.
                    var failedStageObject = new StageObject<MessageItem>(protectedObjectFile, data1,
                        office365ChangeType, null, data1.Id, false,
                        metadataResponse?.ProtectedObjectGuid ?? string.Empty,
                        metadataResponse?.ProtectedObjectVersionGuid ?? string.Empty, exceedsSizeLimit, exception,
                        string.Empty);
                    files.Add(failedStageObject);
                }

                // Materialized once so the save loop below enumerates a fixed list of input and
                // response pairs.
                var downloadResults = batchResults.Where(w => w.IsSuccess).Join(hasDownloadPath, i => i.Id,
                    o => o.Data.Id,
                    (b, i) => new { Item = i, Response = b })
                    .ToList();
                foreach (var downloadResult in downloadResults)
                {
                    // The size is recorded on the message before saving, so it remains set even if
                    // the save fails.
                    downloadResult.Item.Item2.AdditionalData["size"] = (long)downloadResult.Response.Content.Length;

                    // Empty content is staged from Stream.Null instead of an empty MemoryStream.
                    // The stream is disposed at the end of each iteration.
                    await using var resultStream = downloadResult.Response.Content.Length > 0
                        ? new MemoryStream(downloadResult.Response.Content)
                        : Stream.Null;
                    string? filename = null;
                    try
                    {
                        await _cloudRestService.WaitForStagingAsync("ExchangeMailboxBackupFeature", "SaveFilesToFileSystem", Configuration.RetryTime, task.CancellationSource.Token);
                        // A null metadata throws ArgumentNullException, which only the outer catch
                        // handles. That turns the whole batch into failed entries.
                        ArgumentNullException.ThrowIfNull(downloadResult.Item.Item5);
                        await StageProvider.SaveAsync(resultStream, downloadResult.Item.Item5, task.CancellationSource.Token);
                        // The filename is assigned only after SaveAsync completes, so it stays
                        // null on any failure path.
                        filename = StageProvider.GetStageFilename(downloadResult.Item.Item5.ProtectedObjectGuid,
                            downloadResult.Item.Item5.ProtectedObjectVersionGuid);
                    }
                    catch (InvalidFileSizeException exception)
                    {
                        // The message id is logged twice, once as the file name and once as the
                        // id.
                        Logger.Error(
                            "Files size don't match. File details: Name={DataMessageId}.eml, TempGuid={DataMetadataResponseTempFileName}, Id={DataMessageId}",
                            downloadResult.Item.Item2.Id, downloadResult.Item.Item5?.ProtectedObjectVersionGuid, downloadResult.Item.Item2.Id);
                        ErrorHandler.SetError(downloadResult.Item.Item2.Id, exception);
                        var failedStageObject = new StageObject<MessageItem>(downloadResult.Item.Item1,
                            downloadResult.Item.Item2, downloadResult.Item.Item3, null,
                            downloadResult.Item.Item2.Id, false, downloadResult.Item.Item5?.ProtectedObjectGuid ?? string.Empty,
                            downloadResult.Item.Item5?.ProtectedObjectVersionGuid ?? string.Empty,
                            downloadResult.Item.Item6,
                            downloadResult.Item.Item7, string.Empty);

                        files.Add(failedStageObject);
                        // Progress still advances by the downloaded byte count, so failed and
                        // saved messages count alike. The continue skips the success entry below.
                        _featureHelper.SetProgress(task, downloadResult.Response.Content.Length);
                        continue;
                    }

                    // Progress is measured in bytes of MIME content, not message count.
                    _featureHelper.SetProgress(task, downloadResult.Response.Content.Length);

                    Logger.Verbose("Finish save to filesystem for {Message}", downloadResult.Item.Item2.Id);

                    // Only this path sets the downloaded flag to true and attaches the stage
                    // filename.
                    var downloadedStageObject = new StageObject<MessageItem>(downloadResult.Item.Item1, downloadResult.Item.Item2,
                        downloadResult.Item.Item3, null, downloadResult.Item.Item2.Id, true,
                        downloadResult.Item.Item5?.ProtectedObjectGuid ?? string.Empty,
                        downloadResult.Item.Item5?.ProtectedObjectVersionGuid ?? string.Empty,
                        downloadResult.Item.Item6, downloadResult.Item.Item7, filename ?? String.Empty);

                    files.Add(downloadedStageObject);
                }
            }
            catch (Exception ex)
            {
                // Errors that must interrupt the task propagate unchanged. Nothing else escapes
                // this method.
                if (TaskStateHandler.ShouldInterruptTask(ex))
                    throw;
                Logger.ErrorWithSource(ex, "has thrown an exception", nameof(ExchangeMailboxBackupFeature), nameof(SaveFilesToFileSystem));

                // Every input entry, including ones skipped or already saved, gets this exception
                // recorded.
                foreach (var (_, data1, _, _, _, _, _, _) in data)
                {
                    ErrorHandler.SetError(data1.Id, ex);
                }

                // Replaces everything gathered so far. Earlier successful saves are also reported
                // as failed, with the same exception.
                files = data.Select(s => new StageObject<MessageItem>(s.ProtectedObjectFile, s.Data,
                    s.Office365ChangeType, null, s.Data.Id, false, s.MetadataResponse?.ProtectedObjectGuid ?? string.Empty,
                    s.MetadataResponse?.ProtectedObjectVersionGuid ?? string.Empty, s.ExceedsSizeLimit, ex,
                    string.Empty)).ToList();
            }

            return files;
        }
    }
}
