/*
 * Streams the mail-folder changes of an Exchange mailbox by paging through SyncFolderHierarchy
 * from the message root, resuming from the delta token held in the shared SynchronizationToken
 * property. Each page's changes become FolderChangeAdditionalData records. Deletions carry only an
 * id. Creates and updates of IPF.Note folders get well-known folder metadata. Folders of other
 * classes, and children of those seen earlier in the call, are left out, and an invalid sync state
 * resets the token before paging goes on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Infrastructure.Models;

using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.Providers
{
    public partial class EWSProvider : IEWSProvider
    {
        /// <summary>
        /// The token advances only after a page is fully enumerated, so a caller that stops
        /// mid-page leaves the stored token at the previous page and gets those changes again next
        /// time.
        /// </summary>
        public async IAsyncEnumerable<FolderChangeAdditionalData> GetSynchronizeMailboxFoldersAsync(
            SynchronizationToken synchronizationToken = null,
            CancellationToken cancellationToken = default)
        {
            // Holds ids of skipped folders, which are non-mail folders and their descendants, so
            // later delete changes for them are not reported and their children are skipped too.
            var deletedFolderIds = new HashSet<string>();

            RefreshTokenIfExpired();

            if (synchronizationToken != null && synchronizationToken.IsSet)
            {
                // An unset token is ignored, so the property keeps whatever state it already
                // holds.
                SynchronizationToken = synchronizationToken;
            }

            // Fetched once before paging and reused for every mail folder's metadata.
            var wellKnownFoldersResult = await GetWellKnownFoldersAsync();
            
            ChangeCollection<FolderChange> changes = default;
            do
            {
                try
                {
                    changes = await CatchEwsThrottlingAsync(
                        () => _exchangeService.SyncFolderHierarchy(new FolderId(WellKnownFolderName.MsgFolderRoot), PropertySet.FirstClassProperties, SynchronizationToken?.DeltaToken), 
                      cancellationToken: cancellationToken);
                }
                catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorInvalidSyncStateData)
                {
                    Logger.WarningWithSource("Invalid delta token. Make full backup", nameof(EWSProvider), nameof(GetSynchronizeMailboxFoldersAsync));
                    SynchronizationToken = new SynchronizationToken();
                    // In a do-while, continue jumps to the loop test. On the first page, changes
                    // is still null, so the loop retries with the fresh token. On a later page,
                    // the previous page's MoreChangesAvailable decides whether it retries.
                    continue;
                }
                
                foreach (var folderChange in changes)
                {
                    // A delete change carries no folder, only its id
                    if (folderChange.ChangeType == ChangeType.Delete)
                    {
                        if (!deletedFolderIds.Contains(folderChange.FolderId.UniqueId))
                        {
                            yield return new FolderChangeAdditionalData
                            {
                                Id = folderChange.FolderId.UniqueId,
                                IsDeleted = true
                            };
                        }

                        continue;
                    }

                    // Only process the changes we care about
                    if (folderChange.ChangeType is not (ChangeType.Create or ChangeType.Delete or ChangeType.Update) ||
                        folderChange.Folder == null)
                    {
                        continue;
                    }

                    // Skip non-mail folders
                    if (folderChange.Folder.FolderClass != "IPF.Note")
                    {
                        // Ids are recorded rather than yielded, so a later change whose parent id
                        // matches is also skipped. A child listed before its parent is not caught.
                        deletedFolderIds.Add(folderChange.FolderId.UniqueId);
                    }
                    // Skip subfolders of skipped folders
                    else if (deletedFolderIds.Contains(folderChange.Folder.ParentFolderId.UniqueId))
                    {
                        deletedFolderIds.Add(folderChange.FolderId.UniqueId);
                    }
                    else
                    {
                        var data = new FolderChangeAdditionalData
                        {
                            Id = folderChange.FolderId.UniqueId,
                            ParentFolderId = folderChange.Folder.ParentFolderId.UniqueId,
                            DisplayName = folderChange.Folder.DisplayName,
                            WellKnownFolderName = MapWellKnownFolderName(folderChange.Folder.WellKnownFolderName),
                            IsDeleted = folderChange.ChangeType == ChangeType.Delete
                        };

                        CreateMailFolderMetadata(data, wellKnownFoldersResult);

                        yield return data;
                    }
                }

                // The token is saved per page, after all of its folders are yielded, so the next
                // call continues after this page.
                SynchronizationToken = new SynchronizationToken(changes.SyncState);
            } while (!cancellationToken.IsCancellationRequested && (changes == null || changes.MoreChangesAvailable));
        }
    }
}
