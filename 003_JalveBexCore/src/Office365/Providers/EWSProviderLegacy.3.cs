/*
 * Helpers that support mail folder synchronisation against Exchange Web Services. One helper
 * attaches sorting and naming metadata to a folder change when the folder's id matches an entry in
 * the supplied well-known folder table. Another maps EWS well-known folder names onto the
 * application's own enum. The remaining two wrap service calls: one fetches folder hierarchy
 * changes under the message root using the stored delta token, and one finds every contact folder
 * in the mailbox.
 */
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Akka.Pattern;
using JalveBex.Core.Cloud.DTO;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Extensions;
using JalveBex.Core.Infrastructure;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.EWS.MessageProperties;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Extensions;
using JalveBex.Core.Office365.Features;
using JalveBex.Core.Office365.Helpers;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Extensions;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Tasks;
using JalveBex.Core.Exception;
using JalveBex.SessionFactory;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint.Client.Publishing.Navigation;
using PnP.Core.Model.Security;
using Serilog.Context;
using FolderChange = Microsoft.Exchange.WebServices.Data.FolderChange;
using Item = Microsoft.Exchange.WebServices.Data.Item;
using MessageBody = Microsoft.Exchange.WebServices.Data.MessageBody;
using AttachmentInformation = JalveBex.Core.Office365.DTO.Exchange.AttachmentInformation;
using JalveBex.Core.Office365.Extensions.Exceptions;

namespace JalveBex.Core.Office365.Providers;

public partial class EWSProviderLegacy : IEWSProviderLegacy
{
    private void CreateMailFolderMetadata(FolderChangeAdditionalData mailFolder, IDictionary<WellKnownFolderName, (string FolderId, string DisplayName, ushort? SortingPriority)> wellKnownFolders)
    {
        // FirstOrDefault yields a default pair when no id matches, so its tuple's FolderId is
        // null, which the next check uses to detect "not a well-known folder".
        var wellKnown = wellKnownFolders.FirstOrDefault(w => w.Value.FolderId == mailFolder.Id);

        if (wellKnown.Value.FolderId is null)
        {
            return;
        }

        // The entry is stored under the key "mailFolderDetails" and carries the matched folder's
        // sorting priority, display name and well-known name as a string.
        var mailFolderMetadata = new KeyValuePair<string, object>(
            "mailFolderDetails",
            wellKnown.Equals(default(KeyValuePair<WellKnownMailFolderName, (string, string,ushort?)>)) ? new MailFolderMetadata(WellKnownMailFolder.SortingPriority(WellKnownFolderName.Calendar), mailFolder.DisplayName, null) : new MailFolderMetadata(wellKnown.Value.SortingPriority, wellKnown.Value.DisplayName, wellKnown.Key.ToString()));

        // Appending is done only into an existing, non-empty dictionary that lacks the key, since
        // Add would throw on a duplicate key.
        if (mailFolder.AdditionalData is not null && mailFolder.AdditionalData.Any() && !mailFolder.AdditionalData.ContainsKey("mailFolderDetails"))
        {
            mailFolder.AdditionalData.Add(mailFolderMetadata);
            return;
        }
            
        // This is reached when AdditionalData is null, empty, or already holds
        // "mailFolderDetails"; in that last case every other entry is discarded along with the old
        // details.
        mailFolder.AdditionalData = new Dictionary<string, object>();
        mailFolder.AdditionalData.Add(mailFolderMetadata);
    }
    /// <summary>
    /// Returns null both for null input and for any EWS name outside the eleven listed, so callers
    /// must handle null for a known EWS folder too.
    /// </summary>
    private WellKnownMailFolderName? MapWellKnownFolderName(WellKnownFolderName? ewsWellKnownFolderName)
    {
        if (ewsWellKnownFolderName is null)
        {
            return null;
        }

        // For example, Inbox maps to WellKnownMailFolderName.Inbox, while Calendar falls through
        // to the discard arm and gives null.
        return ewsWellKnownFolderName switch
        {
            WellKnownFolderName.DeletedItems => WellKnownMailFolderName.DeletedItems,
            WellKnownFolderName.Drafts => WellKnownMailFolderName.Drafts,
            WellKnownFolderName.Inbox => WellKnownMailFolderName.Inbox,
            WellKnownFolderName.JunkEmail => WellKnownMailFolderName.JunkEmail,
            WellKnownFolderName.Outbox => WellKnownMailFolderName.Outbox,
            WellKnownFolderName.MsgFolderRoot => WellKnownMailFolderName.MsgFolderRoot,
            WellKnownFolderName.RecoverableItemsDeletions => WellKnownMailFolderName.RecoverableItemsDeletions,
            WellKnownFolderName.SearchFolders => WellKnownMailFolderName.SearchFolders,
            WellKnownFolderName.SentItems => WellKnownMailFolderName.SentItems,
            WellKnownFolderName.SyncIssues => WellKnownMailFolderName.SyncIssues,
            WellKnownFolderName.ConversationHistory => WellKnownMailFolderName.ConversationHistory,
            _ => null,
        };
    }
    /// <summary>
    /// A null delta token makes EWS start from an empty sync state and return the whole hierarchy
    /// under the message root.
    /// </summary>
    private Task<ChangeCollection<FolderChange>> GetSyncFolders() => _exchangeService.SyncFolderHierarchy(new FolderId(WellKnownFolderName.MsgFolderRoot), PropertySet.FirstClassProperties,
        SynchronizationToken?.DeltaToken);
    /// <summary>
    /// Deep traversal from the mailbox root with an int.MaxValue view size asks for every matching
    /// folder, nested ones included, in a single page.
    /// </summary>
    private Task<FindFoldersResults> GetContactFolder() => _exchangeService.FindFolders(WellKnownFolderName.Root, 
        new SearchFilter.IsEqualTo(FolderSchema.FolderClass, "IPF.Contact"), new FolderView(int.MaxValue)
    {
        Traversal = FolderTraversal.Deep
    });
}
