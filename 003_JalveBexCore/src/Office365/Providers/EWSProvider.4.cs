/*
 * Streams Exchange folder changes and contact groups as async sequences.
 * SyncFolderHierarchyChanges pages through hierarchy sync from the message root, resuming from the
 * provider's shared SynchronizationToken and advancing it after each non-empty batch.
 * GetContactGroups finds contact folders, pages their items, loads a fixed property set and
 * expands each group's members before yielding it. Both refresh the access token before any
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Akka.Event;
using JalveBex.Core.CalDAV;
using JalveBex.Core.Data.Importing;
using JalveBex.Core.Data.Importing.Infrastructure;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Models;
using Microsoft.Exchange.WebServices.Data;
using MimeKit;
using MimeKit.Text;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

public partial class EWSProvider : IEWSProvider
{
        public async IAsyncEnumerable<FolderChange> SyncFolderHierarchyChanges(
            SynchronizationToken synchronizationToken)
        {
            RefreshTokenIfExpired();

            // A null token or one with IsSet false keeps the provider's current
            // SynchronizationToken, so sync continues from where the last run stopped.
            if (synchronizationToken is { IsSet: true })
            {
                SynchronizationToken = synchronizationToken;
            }

            var allChangedResultsRetrieved = false;
            do
            {
                var syncFolderHierarchy = await _exchangeService.SyncFolderHierarchy(
                    new FolderId(WellKnownFolderName.MsgFolderRoot),
                    PropertySet.FirstClassProperties,
                    SynchronizationToken?.DeltaToken);

                // && binds tighter than ||, so creates and updates pass only for folders of class
                // IPF.Note or with no class, while every delete passes whatever the folder.
                foreach (var item in syncFolderHierarchy.Where(item =>
                             (item.ChangeType == ChangeType.Create || item.ChangeType == ChangeType.Update) &&
                             item.Folder is { FolderClass: "IPF.Note" or null } || item.ChangeType == ChangeType.Delete))
                {
                    yield return item;
                }

                // Runs only after the consumer has taken the whole batch, so a consumer that stops
                // early leaves the token at the previous batch; an empty batch keeps the old
                // token.
                if (syncFolderHierarchy.Any())
                {
                    SynchronizationToken = new SynchronizationToken(syncFolderHierarchy.SyncState);
                }

                if (syncFolderHierarchy.MoreChangesAvailable == false)
                {
                    allChangedResultsRetrieved = true;
                }
            } while (allChangedResultsRetrieved == false);
        }

        /// <summary>
        /// Yields every contact group in all contacts folders, with members expanded. Items that
        /// are not contact groups, such as plain contacts, are skipped.
        /// </summary>
        public virtual async IAsyncEnumerable<ContactGroup> GetContactGroups()
        {
            RefreshTokenIfExpired();

            // Deep traversal with the IPF.Contact filter also finds contact folders nested below
            // the Contacts root.
            FindFoldersResults findFolderResults = await CatchEwsThrottlingAsync(() =>
                _exchangeService.FindFolders(WellKnownFolderName.Contacts, new SearchFilter.IsEqualTo(FolderSchema.FolderClass, "IPF.Contact"), new FolderView(int.MaxValue) { Traversal = FolderTraversal.Deep }));

            foreach (Folder contactFolder in findFolderResults)
            {
                if (contactFolder.TotalCount <= 0)
                {
                    Logger.Debug("There is no contact list and contacts in the contacts folder.");
                    continue;
                }
                
                var itemView = new ItemView(int.MaxValue);
                FindItemsResults<Item> itemsResults;
                do
                {
                itemsResults =
                    await CatchEwsThrottlingAsync(() => _exchangeService.FindItems(contactFolder.Id, itemView));
                
                // Inside the do-while, continue jumps straight to the MoreAvailable check,
                // skipping the property load and the offset update.
                if (!itemsResults.Items.Any())
                {
                    continue;
                }

                var additionalProperties = new List<PropertyDefinitionBase>
                {
                    ItemSchema.Id, ItemSchema.Body, ItemSchema.IsUnmodified, ItemSchema.DateTimeCreated,
                    ItemSchema.LastModifiedName, ItemSchema.LastModifiedTime, ContactGroupSchema.DisplayName
                };

                // FindItems results lack these properties, so one batch request loads them for the
                // whole page before the items are checked for groups.
                await CatchEwsThrottlingAsync(() =>
                        _exchangeService.LoadPropertiesForItems(itemsResults, new PropertySet(BasePropertySet.IdOnly, additionalProperties)));

                foreach (Item item in itemsResults.Items)
                {
                    if (item is not ContactGroup contactGroup)
                    {
                        continue;
                    }

                    // Each group needs its own ExpandGroup call; the returned members are appended
                    // to the group's Members collection.
                    ExpandGroupResults result = await CatchEwsThrottlingAsync(() => _exchangeService.ExpandGroup(contactGroup.Id));

                    foreach (var member in result.Members)
                    {
                        contactGroup.Members.Add(new GroupMember(member));
                    }
                    
                    yield return contactGroup;
                }

                // The next page starts at the server-reported offset, or at 0 when none is given.
                itemView.Offset = itemsResults.NextPageOffset ?? 0;
                } while (itemsResults.MoreAvailable);
            }                        
        }
    }
