/*
 * Streams the changes of one mailbox folder from EWS SyncFolderItems, page by page, as MessageItem
 * objects. Each page is requested with the current sync state. An invalid-state error clears that
 * state and repeats the request as a full sync, and each page's SyncState feeds the next request.
 * Changes are filtered, converted and de-duplicated by id before being yielded. The final state is
 * stored in SynchronizationToken once paging ends.
 */
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Graph;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Models;
using Microsoft.Exchange.WebServices.Data;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace JalveBex.Core.Office365.Providers {
    // [sic]: old method
    public partial class EWSProviderLegacy : IEWSProviderLegacy {
        public async IAsyncEnumerable<MessageItem> GetSynchronizedItemsLegacyAsync(
            string? synchronizationToken,
            string? folderId,
            string? folderName,
            [EnumeratorCancellation] CancellationToken cancellationToken) {
            var folderIdObject = new FolderId(folderId);
            // Shared across all pages, so an item reported again on a later page is logged and
            // skipped rather than yielded twice.
            var returnedIds = new HashSet<string>();
            ChangeCollection<ItemChange> result;
            do {
                // Called before every page, since one enumeration may span many requests.
                RefreshTokenIfExpired();

                // Repeats the same page request only after an invalid sync state; any other
                // exception leaves the method.
                while (true) {
                    try {
                        // Requests ids only, with no ignored items and at most 512 changes per
                        // call, starting from the current state; a null state means from the
                        // beginning.
                        result = await CatchEwsThrottlingAsync(() =>
                        _exchangeService.SyncFolderItems(
                                folderIdObject,
                                PropertySet.IdOnly,
                                null,
                                512,
                                SyncFolderItemsScope.NormalItems,
                                synchronizationToken),
                            null,
                            cancellationToken
                        );
                        break;
                    }
                    catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorInvalidSyncStateData) {
                        Logger.WarningWithSource(
                            "Invalid delta token for folder '{FolderName}'. Make full folder backup",
                            "EWSProvider",
                            "GetSynchronizedItemsAsync",
                            folderName);
                        // A null state makes the next attempt a full resync of the folder.
                        synchronizationToken = null;
                    }
                }

                // Advances the state so the next loop pass fetches the following page.
                synchronizationToken = result.SyncState;
                if (result.Count > 0) {
                    foreach (var item in result) {
                        // Keeps only creates, updates and deletes; creates and updates must carry
                        // an EmailMessage, while deletes pass whatever item they carry.
                        if (item.ChangeType is not (ChangeType.Create or ChangeType.Delete or ChangeType.Update) ||
                            (item.Item is not EmailMessage && item.ChangeType is not ChangeType.Delete)) {
                            continue;
                        }

                        MessageItem? entity;
                        try {
                            entity = new MessageItem(Logger, item);
                        }
                        catch (Exception ex) {
                            Logger.WarningWithSource(ex, "Can't create MessageItem", "EWSProvider", "GetSynchronizedItemsAsync");
                            continue;
                        }

                        if (!returnedIds.Add(entity.Id)) {
                            Logger.WarningWithSource("EWS returned object more than once: {id}", "EWSProvider", "GetSynchronizedItemsAsync", entity.Id);
                            continue;
                        }

                        yield return entity;
                    }
                }
            } while (!cancellationToken.IsCancellationRequested && result.MoreChangesAvailable);

            // Reached only when the caller enumerates to the end; a consumer that stops early
            // leaves SynchronizationToken unchanged.
            SynchronizationToken = new SynchronizationToken(synchronizationToken);
        }

        public delegate IEWSProviderLegacy Factory(ILogger logger,
            JalveBex.Core.DTO.Configuration appConfig,
            MSGraphConfig graphConfig,
            string email,
            FeatureHelper featureHelper);
    }
}
