/*
 * Synchronizes a mailbox's folder tree and returns the resulting Exchange containers. It first
 * locates the Deleted Items folder and pulls the folder changes since the given synchronization
 * token, either through EWS or through Graph depending on a feature toggle. The folders are sorted
 * by priority and pushed through an Akka stream of two flow stages and a sink. Those stages share
 * one concurrent dictionary of known containers keyed by Guid. Only after the stream finishes is
 * the new delta token stored and the dictionary's Exchange entries yielded.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Cloud.Models.Options;
using JalveBex.Core.Domain.DatabaseModels;
using JalveBex.Core.Infrastructure.Builders;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Hosting;
using JalveBex.Core.Infrastructure.Models.BackupRestoreContainers;
using JalveBex.Core.Tasks;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.SelridorProxy.Services;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.Graph.Exchange.Mail;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.ProviderCore.Services;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using ActivityTypeEnum = JalveBex.Core.Cloud.Models.Options.ActivityTypeEnum;

namespace JalveBex.Core.Office365.Features.Exchange;

internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
    /// <summary>
    /// Synchronizes mailFolders.
    /// </summary>
    public async IAsyncEnumerable<ProtectedObjectDetails> SynchronizeTreeContainersStructureAsync(
        ICloudTask task,
        IReadOnlyCollection<ProtectedObjectDetails>? containers,
        User? sourceAccount,
        Office365.DTO.SynchronizationToken? synchronizationToken
    )
    {
        // Because this is an async iterator, the check runs on the first MoveNextAsync, not when
        // the method is called.
        ArgumentException.ThrowIfNullOrWhiteSpace(task.FeatureContainerGuid);

        // With ForceFullBackup every container is kept; otherwise those classified as
        // MicrosoftTeamsFile are dropped. A duplicate Guid makes ToDictionary throw. The
        // dictionary is concurrent because both flow stages receive it.
        ConcurrentDictionary<string, ProtectedObjectDetails> sourceDictionary = new(
            task.Options.ForceFullBackup
                ? containers.ToDictionary(kvp => kvp.Guid, kvp => kvp)
                : containers.Where(kvp => kvp.ClassificationCode != (int)Office365ObjectClassificationCode.MicrosoftTeamsFile).ToDictionary(kvp => kvp.Guid, kvp => kvp)
        );

        string? deletedItemFolderId = null;
        string? deletedItemFolderName = null;

        //Exchange 
        List<FolderChangeAdditionalData>? mailFolders = null;

        try
        {
            #region Initializing DeletedItemContainer

            HashSet<string> foldersInDeletedItems = new();

            // A disabled toggle selects the legacy EWS provider; an enabled one selects Graph. The
            // same choice is repeated for the folder listing and for the delta token.
            if (_featureToggleManager.IsDisable(FeatureToggleId.EwsForCalendarOnly))
            {
                // A null result from EWS becomes an InvalidOperationException, which the general
                // catch below logs and rethrows.
                Microsoft.Exchange.WebServices.Data.Folder deletedItemEwsFolder =
                    await _ewsProviderLegacy.GetKnownFolderAsync(WellKnownFolderName.DeletedItems) ??
                    throw new InvalidOperationException("Can't get folder DeletedItems");

                deletedItemFolderId = deletedItemEwsFolder.Id.UniqueId;
                deletedItemFolderName = deletedItemEwsFolder.DisplayName;
            }
            else
            {
                MailFolder deletedItemGraphFolder =
                    await _mailFolderProvider.GetEntityAsync(
                        sourceAccount.Id,
                        "DeletedItems",
                        cancellationToken: task.CancellationSource.Token);

                // The Graph id is converted to the EWS format so that both branches hand the flow
                // the same kind of folder id.
                deletedItemFolderId = EwsConverter.ConvertToEwsIdFormat(deletedItemGraphFolder.Id);
                deletedItemFolderName = deletedItemGraphFolder.DisplayName;
            }

            if (_featureToggleManager.IsDisable(FeatureToggleId.EwsForCalendarOnly))
            {
                // The filter key is the well-known name's description when the folder has one,
                // otherwise its id. The sequence is materialized and then ordered by
                // SortByPriority.
                mailFolders = _ewsProviderLegacy
                    .GetSynchronizeMailboxFoldersAsync(synchronizationToken, task.CancellationSource.Token)
                    .Where(s => !foldersInDeletedItems.Contains(s.WellKnownFolderName is null
                        ? s.Id
                        : ((WellKnownMailFolderName)s.WellKnownFolderName).ToDescriptionCache()))
                    .ToEnumerable()
                    .SortByPriority();
            }
            else
            {
                // Graph changes are mapped into the EWS-shaped FolderChangeAdditionalData. Both
                // folder ids and parent ids are converted, and a folder counts as deleted when its
                // AdditionalData carries an "@removed" key.
                mailFolders = _mailFolderProvider.GetIncrementalChangesAsync(
                        sourceAccount.Id, 
                        synchronizeTaskProcessor: null, 
                        accountRepository: null, 
                        synchronizationToken: synchronizationToken,
                        task.CancellationSource.Token)
                    .Select(
                        s =>
                            new FolderChangeAdditionalData
                            {
                                Id = EwsConverter.ConvertToEwsIdFormat(s.Id),
                                ParentFolderId = s.ParentFolderId is not null
                                    ? EwsConverter.ConvertToEwsIdFormat(s.ParentFolderId)
                                    : null,
                                DisplayName = s.DisplayName,
                                IsDeleted = s.AdditionalData is not null &&
                                            s.AdditionalData.ContainsKey("@removed"),
                                WellKnownFolderName = null
                            }
                    )
                    .Where(
                        i => !foldersInDeletedItems.Contains(
                            ((WellKnownMailFolderName?)i.WellKnownFolderName)
                            .ToDescriptionCache() ?? i.Id)
                    )
                    .ToEnumerable()
                    .SortByPriority();
            }

            // The progress total is the count after filtering and is set before any folder is
            // processed.
            _featureHelper.SetProgress(task, totalItemCount: mailFolders.Count);


            if (BackupDeletedItemsFolder)
            {
                // When Deleted Items are backed up too, AddActionToMailFolder receives null
                // instead of the Deleted Items id. The `!` below only silences the nullable
                // warning.
                deletedItemFolderId = null;
                deletedItemFolderName = null;
            }

            #endregion

            // Keep.Right keeps the sink's Task<Done>, so awaiting Run waits until the sink has
            // consumed every folder, not just until the source is drained.
            IRunnableGraph<Task<Done>> graph =
                Source.From(mailFolders)
                    .Via(AddActionToMailFolder(task, sourceDictionary, deletedItemFolderId!))
                    .Via(ExecuteActionOnMailFolder(task, sourceDictionary))
                    .ToMaterialized(
                        BackupMailFolderSink(task),
                        Keep.Right
                    );

            await graph.Run(_featureHelper.ActorMaterializer!);

            // The token is stored only after the stream completed without throwing. It is read
            // from the provider that the toggle selected for the listing.
            TrySetGlobalSynchronizationToken(
                new Office365.DTO.SynchronizationToken
                {
                    DeltaToken = _featureToggleManager.IsDisable(FeatureToggleId.EwsForCalendarOnly) ? _ewsProviderLegacy.SynchronizationToken?.DeltaToken: _mailFolderProvider.SynchronizationToken?.DeltaToken
                }
            );
        }
        catch (Exception ex) when (TaskStateHandler.ShouldInterruptTask(ex))
        {
            // Exceptions that mean the task must stop are rethrown without being logged.
            throw;
        }
        catch (Exception ex)
        {
            // The failure may happen before any folders were listed, so an empty list keeps the
            // log call below from dereferencing null.
            if (mailFolders is null)
            {
                mailFolders = new();
            }

            Logger.ErrorWithSource(
                ex,
                "Source containers: {@containers}",
                GetType().Name,
                nameof(SynchronizeTreeContainersStructureAsync),
                mailFolders.Select(s => s)
            );

            throw;
        }

        // Nothing is yielded until the whole stream has finished. Only entries with service type
        // EXCHANGE are returned, as the flow stages left them in the dictionary.
        foreach (ProtectedObjectDetails? s in sourceDictionary.Values.Where(s => s.ServiceType is OperationItemRelation.EXCHANGE))
        {
            yield return s;
        }
    }
}

/// <summary>
/// Declares the feature under the name "EXCHANGE MAILBOX BACKUP" with the "mailbox" role and
/// sqlOnly set. Its only custom parameter request is the one built by SetForceFullBackup.
/// </summary>
public sealed class ExchangeMailboxBackupTaskMetadata() 
    : FeatureMetadata(
        new FeatureName("EXCHANGE MAILBOX BACKUP"),
        applicationRoleType: "mailbox",
        sqlOnly: true,
        customKeyRequests: new CustomParameterKeyRequestBuilder()
            .SetForceFullBackup()
            .Build()
            .ToImmutableArray()
    );
