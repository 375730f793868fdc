/*
 * Pages through Exchange Web Services data for one mailbox: child folders under a folder, item ids
 * in a folder, folder hierarchy changes since a sync state, and a batch bind of items. Each method
 * first calls RefreshTokenIfExpired and then works through the shared _exchangeService. The three
 * enumerators fetch a page, yield its entries and decide whether to request another page. The sync
 * enumerator writes its progress back into the caller's SynchronizationToken.
 */
using AngleSharp.Dom;
using AngleSharp.Text;
using JalveBex.Core.Infrastructure.FormattableString;
using JalveBex.Core.Infrastructure.Interface;
using JalveBex.Core.Infrastructure.Logging;
using JalveBex.Core.Infrastructure.Util;
using JalveBex.Core.Office365.Authentication;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Interface;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.MailFolders.Item.Messages.Delta;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using JalveBex.Core.Infrastructure.Base;
using JalveBex.Core.Office365.DTO.Internal;
using PnP.Core.Services;
using System.Diagnostics.CodeAnalysis;
using SkiaSharp;
using JalveBex.Core.Office365.DTO.Cache;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Folder = Microsoft.Exchange.WebServices.Data.Folder;

namespace JalveBex.Core.Office365.Providers
{
    public partial class EWSProviderLegacy : IEWSProviderLegacy
    {

        public async IAsyncEnumerable<Folder> GetFoldersForMailboxUsingFolderId(string folderId)
        {
            // The token refresh runs when enumeration starts, not on each later page request.
            RefreshTokenIfExpired();
            var parentFolder = await Folder.Bind(_exchangeService, new FolderId(folderId));
            await parentFolder.Load();

            const int pageSize = 1000;
            // Despite its name, this flag turns true once the server reports no further results,
            // which ends the loop.
            bool moreFolders = false;
            var folderView = new FolderView(pageSize);

            do
            {
                var findResults = await parentFolder.FindFolders(folderView);
                foreach (var folder in findResults)
                {
                    yield return folder;
                }

                if (!findResults.MoreAvailable)
                    moreFolders = true;

                // The offset advances by a full page each round: with 2500 child folders, the
                // requests start at offsets 0, 1000 and 2000, and the third page ends the loop.
                folderView.Offset += pageSize;
            } while (!moreFolders);
        }

        public async IAsyncEnumerable<string> GetMessageIdsForFolderIdLegacy(string parentFolderId)
        {
            RefreshTokenIfExpired();
            var folder = await Folder
                .Bind(_exchangeService, new FolderId(parentFolderId), new PropertySet(BasePropertySet.IdOnly));
            // The folder is bound with only its id, since the code later uses it just to run
            // FindItems.
            await folder!.Load();

            const int itemsPerPage = 1000;
            bool moreItems = false;
            // Requesting only ItemSchema.Id keeps each page to the ids that are yielded.
            var itemView = new ItemView(itemsPerPage) { PropertySet = new PropertySet(ItemSchema.Id) };

            do
            {
                var findResults = await folder.FindItems(itemView);
                foreach (var item in findResults)
                    yield return item.Id.UniqueId;

                if (!findResults.MoreAvailable)
                    moreItems = true;

                itemView.Offset += itemsPerPage;
            } while (!moreItems);
        }


        public async IAsyncEnumerable<FolderChange> SyncFolderChangesForMailboxLegacy(SynchronizationToken synchronizationToken)
        {
            RefreshTokenIfExpired();
            var moreFolders = false;
            do
            {
                // The first request uses the caller's stored state, and later rounds use the state
                // returned by the previous page.
                var folderChanges = await _exchangeService.SyncFolderHierarchy(PropertySet.IdOnly, synchronizationToken.SynchronizationState);
                foreach(var change in folderChanges)
                {
                    yield return change;
                }
                if (!folderChanges.MoreChangesAvailable)
                    moreFolders = true;
                // The state is stored only after every change in a page has been yielded. A
                // consumer that stops partway through a page leaves the token at the previous
                // page's state, so that page is returned again on the next sync.
                synchronizationToken.SynchronizationState = folderChanges.SyncState;
            } while (!moreFolders);
        }

        public async Task<ServiceResponseCollection<GetItemResponse>> GetItemsForMailboxUsingItemIdsAsyncLegacy
            (IReadOnlyCollection<ItemId> itemIds, bool isTeams, CancellationToken cancellationToken = default)
        {
            RefreshTokenIfExpired();
            // Only the parent folder id and the creation and modification times are loaded for
            // each item.
            var propertySet = new PropertySet()
            {
                ItemSchema.ParentFolderId,
                ItemSchema.DateTimeCreated,
                ItemSchema.LastModifiedTime,
            };
            try
            {
                return await _exchangeService.BindToItems(itemIds, propertySet);
            }
            catch (ServiceRequestException sre)
            {
                // Any other failure, including one without a ServiceResponseException inside, is
                // rethrown unchanged.
                if ((sre.InnerException as ServiceResponseException)?.ErrorCode != ServiceError.ErrorArchiveFolderPathCouldNotBeFound) throw;

                // In case of archived items, continue process by getting the parent of the archived item, after which we can resume getting the item
                var itemsList = new List<ItemId>();

                foreach (var itemId in itemIds)
                {
                    var item = await Item.Bind(_exchangeService, itemId);
                    // Each item is bound one at a time, and its parent folder's unique id is
                    // collected wrapped as an ItemId.
                    itemsList.Add(new ItemId(item.ParentFolderId.UniqueId));
                }

                // The result of this bind is discarded. After it, the original batch is retried
                // with the same property set.
                await _exchangeService.BindToItems(itemsList, new PropertySet());
                return await _exchangeService.BindToItems(itemIds, propertySet);
            }
        }

    }
}
