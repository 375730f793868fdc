/*
 * Streams the changed messages of one Exchange folder by paging through EWS SyncFolderItems,
 * yielding creates, updates and deletes as MessageItem objects. Each page's SyncState becomes the
 * token for the next request, and paging continues while the server reports more changes and
 * cancellation is not requested. The final token is written to SynchronizationToken only after
 * enumeration reaches its end. The Factory delegate takes a logger, both configurations, a mailbox
 * address and a feature helper, and returns an IEWSProvider.
 */
using JalveBex.Core.Data.Models;
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Infrastructure.Models;
using Microsoft.Exchange.WebServices.Data;
using Polly;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace JalveBex.Core.Office365.Providers;

public partial class EWSProvider : IEWSProvider
{
    public delegate IEWSProvider Factory(ILogger logger, Configuration appConfig,
        MSGraphConfig graphConfig, string email, FeatureHelper featureHelper);

    public async IAsyncEnumerable<MessageItem> GetSynchronizedItemsAsync(string synchronizationToken,
        string folderId, string folderName,
        [EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
    {
        var folderIdObject = new FolderId(folderId);

        // Ids already yielded in this enumeration, so an item repeated across pages is passed on
        // once.
        var knownItems = new HashSet<string>();

        do
        {
            RefreshTokenIfExpired();
            ChangeCollection<ItemChange> changes;
            while (true)
            {
                try
                {
                    changes = await CatchEwsThrottlingAsync(async () =>
                        await ExchangeService.SyncFolderItems(PropertySet.IdOnly, folderIdObject,
                            MaxItems, SyncFolderItemsScope.NormalItems,
                            synchronizationToken), null, cancellationToken);
                    break;
                }
                catch (ServiceResponseException ex) when ((int) ex.ErrorCode == 237)
                {
                    Logger.WarningWithSource("Invalid delta token for folder '{FolderName}'. Make full folder backup",
                        nameof(EWSProvider), nameof(GetSynchronizedItemsAsync), folderName);
                    // For error code 237, clearing the token and looping repeats the request with
                    // no sync state, so the whole folder is listed again; other exceptions leave
                    // the enumerator.
                    synchronizationToken = null;
                }
            }

            // The token is advanced even when the page is empty, so the next request continues
            // from here.
            synchronizationToken = changes.SyncState;

            if (changes.Count > 0)
            {
                // Creates and updates pass only for EmailMessage items, deletes pass for any item,
                // and other change types are skipped.
                foreach (var change in changes)
                    if (change.ChangeType is
                        ChangeType.Create or ChangeType.Delete or
                        ChangeType.Update &&
                        (change.Item is EmailMessage || change.ChangeType == ChangeType.Delete))
                    {
                        MessageItem item;
                        // A change that MessageItem cannot be built from is logged and skipped
                        // instead of ending the stream.
                        try
                        {
                            item = new MessageItem(Logger, change);
                        }
                        catch (Exception e)
                        {
                            Logger.WarningWithSource(e, "Can't create MessageItem", nameof(EWSProvider),
                                nameof(GetSynchronizedItemsAsync));
                            continue;
                        }

                        if (!knownItems.Add(item.Id))
                        {
                            Logger.WarningWithSource("EWS returned object more than once: {id}", nameof(EWSProvider),
                                nameof(GetSynchronizedItemsAsync),
                                item.Id);
                            continue;
                        }

                        yield return item;
                    }
            }
        } while (!cancellationToken.IsCancellationRequested && changes.MoreChangesAvailable);

        // If the caller stops enumerating early, this line is never reached and the property keeps
        // its earlier value.
        SynchronizationToken = new SynchronizationToken(synchronizationToken);
    }
}
