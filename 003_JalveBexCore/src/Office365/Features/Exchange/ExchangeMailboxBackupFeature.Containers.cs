/*
 * Synchronizes a mailbox's folder tree with the stored containers passed in and returns the stored
 * containers that are left with no pending operation. A feature toggle picks the source of folder
 * changes, either legacy EWS sync or Graph incremental changes, and the same toggle picks where
 * the new delta token is read from. Changes under Deleted Items are filtered out, and the rest are
 * sorted by priority. They then pass through an Akka stream that assigns an action, runs it
 * against a shared map of stored containers and feeds a backup sink.
 */
using Serilog;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using User = Microsoft.Graph.User;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature
    : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
    public async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeTreeContainersStructureAsync(
        ICloudTask task,
        IReadOnlyCollection<ProtectedObjectDetails> containers, User sourceAccount,
        SynchronizationToken? synchronizationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(task.FeatureContainerGuid);

        // Under ForceFullBackup, containers with a null or whitespace Guid are skipped. Otherwise
        // ToDictionary throws on a null or duplicate Guid. Both stream stages share and change
        // this map.
        ConcurrentDictionary<string, ProtectedObjectDetails> sourceMapById = new(!task.Options.ForceFullBackup
        ? containers.ToDictionary(kvp => kvp.Guid, kvp => kvp)
        : containers.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Guid)).ToDictionary(kvp => kvp.Guid, kvp => kvp));

        // Declared outside the try so the catch block can log whatever changes were gathered
        // before the failure.
        List<FolderChangeAdditionalData>? folderGraphChanges = null;

        try
        {
            HashSet<string> foldersInDeletedItems = new();

            string? deletedItemFolderId;
            string? deletedItemFolderName;

            // The same toggle is checked at each provider choice, so the Deleted Items lookup, the
            // change feed and the delta token all come from one provider.
            if (_featureToggleManager.IsDisable(FeatureToggleId.GraphMailChanges))
            {
                var deletedItemsFolder =
                    await _ewsProviderLegacy.GetKnownFolderAsync(WellKnownFolderName.DeletedItems) ??
                    throw new InvalidOperationException("Can't get folder DeletedItems");
                deletedItemFolderId = deletedItemsFolder.Id.UniqueId;
                deletedItemFolderName = deletedItemsFolder.DisplayName;
            }
            else
            {
                var deletedItemsFolder = await _mailFolderProvider.GetEntityAsync(sourceAccount.Id!, "DeletedItems",
                    token: task.CancellationSource.Token);
                // The Graph id is converted to EWS format so the StartsWith filters compare it
                // with parent ids in the same format.
                deletedItemFolderId = EwsConverter.ConvertToEwsIdFormat(deletedItemsFolder.Id!);
                deletedItemFolderName = deletedItemsFolder.DisplayName;
            }

            // The filter is a prefix match on ParentFolderId, so only changes whose parent id
            // begins with the Deleted Items id are dropped. In the Graph branch, an "@removed" key
            // in AdditionalData marks a deleted folder. ToEnumerable drains the async sequence
            // before sorting.
            folderGraphChanges = _featureToggleManager.IsDisable(FeatureToggleId.GraphMailChanges)
                ? _ewsProviderLegacy
                        .GetSynchronizeMailboxFoldersAsync(synchronizationToken,
                            task.CancellationSource.Token)
                        .Where(s => !(s.ParentFolderId?.StartsWith(deletedItemFolderId) ?? false))
                        .ToEnumerable()
                .SortByPriority()
                : _mailFolderProvider.GetIncrementalChangesAsync(
                        sourceAccount.Id!, null,
                        token: task.CancellationSource.Token,
                        synchronizationToken: synchronizationToken)
                    .Select(s => new FolderChangeAdditionalData()
                    {
                        Id = EwsConverter.ConvertToEwsIdFormat(s.Id!),
                        ParentFolderId = s.ParentFolderId != null
                            ? EwsConverter.ConvertToEwsIdFormat(s.ParentFolderId)
                            : null,
                        DisplayName = s.DisplayName,
                        IsDeleted = s.AdditionalData?.ContainsKey("@removed") ?? false,
                        WellKnownFolderName = null,
                    }).Where(s => !(s.ParentFolderId?.StartsWith(deletedItemFolderId) ?? false))
                    .ToEnumerable()
                .SortByPriority();

            // The directory total counts only the changes that passed the Deleted Items filter.
            _featureHelper.SetProgress(task, totalDirectories: folderGraphChanges.Count);

            // Clearing the id only changes what AddActionToMailFolder receives. The exclusion
            // filter above has already run with the real id.
            if (BackupDeletedItemsFolder)
            {
                deletedItemFolderId = null;
                deletedItemFolderName = null;
            }

            // The stages run in order: decide an action for each folder, apply it to
            // sourceMapById, then back up the folder.
            await Source.From(folderGraphChanges)
                .Via(AddActionToMailFolder(task, sourceMapById, deletedItemFolderId))
                .Via(ExecuteActionOnMailFolder(task, sourceMapById))
                .RunWith(BackupMailFolderSink(task), _featureHelper.ActorMaterializer);
            // This is reached only after the stream completes without throwing, so a failed run
            // does not advance the delta token.
            TrySetGlobalSynchronizationToken(new SynchronizationToken
            {
                DeltaToken = _featureToggleManager.IsDisable(FeatureToggleId.GraphMailChanges)
                    ? _ewsProviderLegacy.SynchronizationToken?.DeltaToken
                    : _mailFolderProvider.SynchronizationToken?.DeltaToken
            });

        }
        catch (Exception e)
        {
            // Exceptions that should interrupt the task are rethrown without logging.
            if (TaskStateHandler.ShouldInterruptTask(e))
            {
                throw;
            }

            // Ensures a list exists for logging when the failure came before the changes were
            // fetched.
            folderGraphChanges ??= new();
            Logger.ErrorWithSource(e, "Source containers: {@containers}",
                nameof(ExchangeMailboxBackupFeature), nameof(SynchronizeTreeContainersStructureAsync),
                folderGraphChanges.Select(s => s));
            throw;
        }

        // Results are yielded after the try block, and containers still marked with a pending
        // operation are withheld.
        foreach (var storageFolder in sourceMapById.Values.Where(s => s.PendingOperation == null))
        {
            yield return storageFolder;
        }
    }
}

/// <summary>
/// Registers the mailbox backup feature under its display name. It sets the boolean flag to true
/// and declares one custom parameter key for ForceFullBackup with a null value.
/// </summary>
public sealed class ExchangeMailboxBackupTaskMetadata() : FeatureMetadata(new FeatureName("EXCHANGE MAILBOX BACKUP"),
        "mailbox",
        true,
        new CustomParameterKeyRequestBuilder().SetForceFullBackup(null).Build().ToImmutableArray())
{
}
