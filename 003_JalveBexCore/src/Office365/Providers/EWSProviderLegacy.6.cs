/*
 * Streams two kinds of Exchange mailbox data over EWS: folder-hierarchy changes under the message
 * root, and contact groups with their members filled in. Both methods call RefreshTokenIfExpired
 * before making any request. The folder sync pages through results until the server reports no
 * more changes. After each non-empty batch it updates the shared SynchronizationToken property, so
 * a later call resumes from that point. The contact-group calls are wrapped in
 * CatchEwsThrottlingAsync.
 */
#nullable enable

using JalveBex.Core.Office365.DTO;
using Microsoft.Exchange.WebServices.Data;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

public partial class EWSProviderLegacy : IEWSProviderLegacy
{
    #region IBizProvider Members

    public async IAsyncEnumerable<FolderChange> GetChangesFolderHierarchyAsync(SynchronizationToken? synchronizationToken = default)
    {
        RefreshTokenIfExpired();

        // A passed token replaces the stored one only when it is set; otherwise the sync continues
        // from the stored token.
        if (synchronizationToken != null && synchronizationToken.IsSet)
            SynchronizationToken = synchronizationToken;

        var done = false;

        while (!done)
        {
            var changes = await _exchangeService.SyncFolderHierarchy(
                                                    new(WellKnownFolderName.MsgFolderRoot),
                                                    PropertySet.FirstClassProperties,
                                                    SynchronizationToken?.DeltaToken);

            // Because && binds tighter than ||, deletes always pass, while creates and updates
            // pass only for IPF.Note folders or folders with no class.
            var _changes = changes
                .Where(item => (item.ChangeType == ChangeType.Create || item.ChangeType == ChangeType.Update) && item.Folder != null && (item.Folder.FolderClass == "IPF.Note" || item.Folder.FolderClass == null) ||
                                item.ChangeType == ChangeType.Delete);

            foreach (var item in _changes)
                yield return item;

            // An empty batch leaves the previous token in place, so the next request repeats the
            // same delta rather than losing it.
            if (changes.Any())
                SynchronizationToken = new(changes.SyncState);

            // Each pass of the loop fetches one page, and the loop stops only when the server says
            // nothing more is pending.
            if (changes.MoreChangesAvailable == false)
                done = true;
        }
    }

    public async IAsyncEnumerable<ContactGroup> GetAllContactGroupsAsync()
    {
        RefreshTokenIfExpired();

        // Deep traversal also finds nested contact folders, and a page size of int.MaxValue asks
        // for all of them in one call.
        var contactFolders = await CatchEwsThrottlingAsync(
            () =>
                {
                    var contactFolderSearchFilter =
                        new SearchFilter.IsEqualTo(FolderSchema.FolderClass, "IPF.Contact");

                    return _exchangeService.FindFolders(
                        WellKnownFolderName.Contacts,
                        contactFolderSearchFilter,
                        new(int.MaxValue)
                        {
                            Traversal = FolderTraversal.Deep
                        });
                });

        foreach (var contactFolder in contactFolders)
        {
            // Folders with a TotalCount of zero or less are only logged, with no item search.
            if (contactFolder.TotalCount <= 0)
                Logger.Debug("There is no contact list and contacts in the contacts folder.");
            else
            {
                var itemsResults = await CatchEwsThrottlingAsync(
                    async () => await contactFolder.FindItems(
                        new SearchFilter.IsEqualTo(ItemSchema.ItemClass, ContactGroupFolderClass),
                        new(int.MaxValue)));

                if (itemsResults.Items.Any())
                {
                    var additionalProperties = new List<PropertyDefinitionBase>
                    {
                        ItemSchema.Id,
                        ItemSchema.Body,
                        ItemSchema.IsUnmodified,
                        ItemSchema.DateTimeCreated,
                        ItemSchema.LastModifiedName,
                        ItemSchema.LastModifiedTime,
                        ContactGroupSchema.DisplayName
                    };

                    // Loads the listed properties for every found item in a single batch request,
                    // before the items are cast and read.
                    await CatchEwsThrottlingAsync(
                        async () => await _exchangeService.LoadPropertiesForItems(itemsResults, new(additionalProperties)));

                    foreach (var item in itemsResults.Items)
                    {
                        // The cast assumes that every item matched by the item-class filter is a
                        // contact group.
                        var contactGroup = (ContactGroup)item;

                        // Expands each group on the server and copies every member into Members
                        // before the group is yielded.
                        var expandGroupResults = await CatchEwsThrottlingAsync(async () => await _exchangeService.ExpandGroup(contactGroup.Id));

                        foreach (var member in expandGroupResults.Members)
                            contactGroup.Members.Add(new(member));

                        yield return contactGroup;
                    }
                }
            }
        }
    }

    #endregion IBizProvider Members
}
