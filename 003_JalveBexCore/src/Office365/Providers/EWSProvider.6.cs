/*
 * Streams the item changes of one Exchange folder using EWS folder-item synchronization.
 * GetSynchronizeMessagesAsync first emits caller-supplied unprotected items, then pages through
 * SyncFolderItems results, yielding deletions before other changes and keeping the latest sync
 * state in the provider's SynchronizationToken. GetItemsChangesAsync does the same paging but
 * passes a token string through the service's SynchronizationToken and returns deduplicated
 * MessageItem records. Both call RefreshTokenIfExpired before syncing and route each sync call
 * through CatchEwsThrottlingAsync.
 */
using System.Runtime.CompilerServices;
using Azure;
using JalveBex.Core.Data.Entities;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Services;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Helpers;
using JalveBex.Core.Office365.Http.Exceptions;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Providers.EWS;
using MimeKit;
using Serilog;
using ConsistencyChecking = Microsoft.Exchange.WebServices.Data.ConsistencyChecking;
using DeletedFolder = JalveBex.Core.Office365.DTO.EWS.DeletedFolder;
using MailFolder = JalveBex.Core.Office365.DTO.EWS.MailFolder;
using DeletedItem = JalveBex.Core.Office365.DTO.EWS.DeletedItem;
using Folder = JalveBex.Core.Office365.DTO.EWS.Folder;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;
using Microsoft.Exchange.WebServices.Data;
using System.Linq;
using System.Threading.Tasks.Dataflow;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure;
using InsertOperator = JalveBex.Core.Office365.DTO.EWS.InsertOperator;
using UpdatePropertiesOperator = JalveBex.Core.Office365.DTO.EWS.UpdatePropertiesOperator;
using JalveBex.Core.Office365.Features.Exchange.Skip;
using JalveBex.Core.Office365.Providers.OneDrive;
using EwsReferenceAttachment = Microsoft.Exchange.WebServices.Data.ReferenceAttachment;
using JalveBex.Core.Office365.DTO.Exchange.EwsAttachments;
using JalveBex.Core.Tasks;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Services.Mime;
using EnvelopeRecipient = JalveBex.Core.Office365.DTO.EWS.EnvelopeRecipient;
using static JalveBex.Core.Office365.Features.Teams.Skip.SkipHelper;
using JalveBex.Core.Office365.Properties;

namespace JalveBex.Core.Office365.Providers;

public partial class EWSProvider : IEWSProvider
{
    public async IAsyncEnumerable<DetailsBackupMessage> GetSynchronizeMessagesAsync(string folderId, IReadOnlyDictionary<string, EmailMessage>? unprotectedItems, SynchronizationToken synchronizationToken, Action<TimeSpan>? onThrottling = null, [EnumeratorCancellation] CancellationToken cancellationToken = default, bool isTeams = false, TeamSource teamSource = default, ICloudTask? cloudTask = null)
    {
        // Filled only as unprotected items are emitted, so the filter below runs against an empty
        // set.
        var unprotectedHash = new HashSet<string>();
        
        // Materialised once so that the valid and not-valid passes below both read the same
        // snapshot.
        var unprotectedItemsArray = (unprotectedItems?.Values ?? Enumerable.Empty<EmailMessage>())
            .Where(w => !unprotectedHash.Contains(w.Id.UniqueId))
            .ToList();

        // Valid items already carry their data and are yielded as-is with change type None,
        // without a server call.
        foreach (var item in unprotectedItemsArray.Where(w => w.IsValid))
        {
            unprotectedHash.Add(item.Id?.UniqueId ?? throw new InvalidOperationException("Missing unique id"));
            Logger.DebugWithSource("Process unprotected object with Id: {Id}", nameof(EWSProvider), nameof(GetSynchronizeMessagesAsync), item.Id.UniqueId);

            yield return new DetailsBackupMessage(item, Office365ChangeType.None);
        }
        
        // Ids of items not marked valid are fetched in batches of 20, so 45 such items cost three
        // calls with 20, 20 and 5 ids.
        await foreach (var item in unprotectedItemsArray.Where(w => !w.IsValid).Select(s => s.Id ?? throw new InvalidOperationException("Missing Id")).Buffer(20).ToAsyncEnumerable().SelectMany(itemIds => _exchangeService.GetFoldersItemsAsync(itemIds, cancellationToken)).WithCancellation(cancellationToken))
        {
            unprotectedHash.Add(item.EmailMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing unique id"));
            Logger.DebugWithSource("Process unprotected object with Id: {Id}", nameof(EWSProvider), nameof(GetSynchronizeMessagesAsync), item.EmailMessage.Id.UniqueId);
            
            yield return item;
        }

        // The token is refreshed once here, before the paging loop, and not again between pages.
        RefreshTokenIfExpired();
        
        SynchronizationToken = synchronizationToken;

        var hasMoreChanges = false;
        
        // Holds the ids of deletions seen so far in this enumeration, across all pages.
        var uniqueHashSet = new HashSet<string>();

        await using var hangHelper = new DebugHelper.HangHelper(Logger, nameof(EWSProvider), nameof(GetSynchronizeMessagesAsync), $"_exchangeService.SyncFolderItems({folderId})");
        
        do
        {
            ChangeCollection<ItemChange> changesCollection;

            try
            {
                // Start and Stop bracket only the server call, and the finally block makes Stop
                // run even when the call throws or is cancelled.
                hangHelper.Start();
                // Requests ids only, at most 512 changes per page, for normal items only.
                changesCollection = await this.CatchEwsThrottlingAsync(() => _exchangeService.SyncFolderItems(new FolderId(folderId), PropertySet.IdOnly, null, 512, SyncFolderItemsScope.NormalItems), onThrottling, cancellationToken);
            }
            finally
            {
                hangHelper.Stop();
            }

            // Splits the page into deletions (key true) and every other change type (key false); a
            // key with no changes gives an empty sequence.
            var collection = changesCollection.ToLookup(m => m.ChangeType == ChangeType.Delete);

            foreach (var item in collection[true].ToList())
            {
                // A repeated deletion id is logged and skipped, so each deleted item is yielded at
                // most once.
                if (!uniqueHashSet.Add(item.ItemId.UniqueId))
                {
                    Logger.WarningWithSource("EWS returned object more than once: {id}", nameof(EWSProvider), nameof(GetSynchronizeMessagesAsync), item.ItemId.UniqueId);
                    continue;
                }

                // Progress grows by one for each deletion, and only when isTeams is false.
                if(!isTeams)
                    _featureHelper.SetProgress(cloudTask, progressValue: 1);

                Logger.DebugWithSource("Process delete object with Id: {Id}", nameof(EWSProvider), nameof(GetSynchronizeMessagesAsync), item.ItemId.UniqueId);

                yield return new DetailsBackupMessage(new EmailMessage {Id = item.ItemId}, Office365ChangeType.Delete);
            }
            
            // Create, update and any other non-delete change all become Create, and an item whose
            // id already came as a deletion in this or an earlier page is dropped.
            await foreach (var item in collection[false]
                               .Where(w => !uniqueHashSet.Contains(w.Item.Id.UniqueId))
                               .Select(s => new DetailsBackupMessage(new EmailMessage(s.Item), Office365ChangeType.Create))
                               .ToAsyncEnumerable()
                               .WithCancellation(cancellationToken))
            {
                yield return item;
            }

            // An empty page leaves the stored token unchanged.
            if (changesCollection.Any())
                SynchronizationToken = new SynchronizationToken(changesCollection.SyncState);

            // Set once the server reports no further changes, and that ends the loop.
            if (!changesCollection.MoreChangesAvailable)
                hasMoreChanges = true;
        }
        while (!hasMoreChanges);
    }

    /// <summary>
    /// Unlike the method above, this one takes no unprotected items, reports no progress and passes
    /// no throttling callback.
    /// </summary>
    public async IAsyncEnumerable<MessageItem> GetItemsChangesAsync(string folderId, [EnumeratorCancellation] CancellationToken cancellationToken = default, string synchronizationToken = null, string folderName = null)
    {
        ChangeCollection<ItemChange> changesCollection = null;

        var uniqueHashSet = new HashSet<string>();

        do
        {
            // The local token is written to the service on every pass, so each page continues from
            // the previous page's sync state.
            _exchangeService.SynchronizationToken = synchronizationToken;
                
            RefreshTokenIfExpired();

            changesCollection = await this.CatchEwsThrottlingAsync(() => _exchangeService.SyncFolderItems(new FolderId(folderId), PropertySet.IdOnly, null, 512, SyncFolderItemsScope.NormalItems), null, cancellationToken);

            // An empty page keeps the previous token for the next pass.
            if (changesCollection.Any())
                synchronizationToken = changesCollection.SyncState;

            foreach (var change in changesCollection)
            {
                // The first change seen for an id wins, and later changes for that id in any page
                // are skipped.
                if (!uniqueHashSet.Add(change.ItemId.UniqueId))
                    continue;

                // Deletions carry only the item id, while every other change type is returned as
                // Create together with the item.
                yield return change.ChangeType == ChangeType.Delete
                    ? new MessageItem(change.ItemId, folderId) { Office365ChangeType = Office365ChangeType.Delete }
                    : new MessageItem(change.Item, folderId, Office365ChangeType.Create);
            }
        }
        while (changesCollection.MoreChangesAvailable);
    }
}
