/*
 * Maps Exchange Web Services folder data into the application's mail folder model and runs folder
 * queries through one shared ExchangeService client. A folder change is matched by Id against a
 * table of well-known folders. On a match, the folder gets a "mailFolderDetails" metadata entry in
 * its additional data. EWS well-known folder names are translated to the application's own enum,
 * and unmapped names become null. Hierarchy synchronization starts at the mailbox root and resumes
 * from the stored delta token, while the contact folder search walks the whole tree under that
 * root.
 */
using System.Threading.Tasks.Dataflow;
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Cloud.Models.Enums;
using JalveBex.Core.Exceptions;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Features.Exchange;
using JalveBex.Core.Office365.Infrastructure;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Office365.Infrastructure.Models;
using JalveBex.Core.Office365.Server;
using JalveBex.Core.Server;
using Microsoft.Exchange.WebServices.Data;

namespace JalveBex.Core.Office365.Providers;

public partial class EWSProvider : IEWSProvider
{
    /// <summary>
    /// The one EWS client that both the hierarchy sync and the contact folder search call through.
    /// </summary>
    private readonly ExchangeService _exchangeService;

    /// <summary>
    /// Each dictionary value is a tuple: its first item is compared with the folder Id, and its
    /// second and third items and the key's name go into the metadata.
    /// </summary>
    private void CreateMailFolderMetadata(FolderChangeAdditionalData mailFolder, IDictionary<WellKnownFolderName, (string , string , ushort? )> wellKnownFolders)
    {
        // When no entry matches, FirstOrDefault yields the default pair, and that pair's tuple has
        // a null first item.
        KeyValuePair<WellKnownFolderName, (string, string, ushort?)> kvp = wellKnownFolders.FirstOrDefault(w => w.Value.Item1 == mailFolder.Id);
        // An unmatched folder leaves AdditionalData untouched, and so does a matched entry whose
        // first item is null.
        if(kvp.Value.Item1 == null)
        {
            return;
        }
        
        KeyValuePair<string, object> mailMetaData = new ("mailFolderDetails", kvp.Equals(default(KeyValuePair<WellKnownMailFolderName, (string, string, ushort?)>)) ? new MailFolderMetadata(WellKnownMailFolder.SortingPriority(WellKnownFolderName.Calendar), mailFolder.DisplayName, null) : new MailFolderMetadata(kvp.Value.Item3,kvp.Value.Item2, kvp.Key.ToString()));

        // An existing dictionary gets the "mailFolderDetails" entry added or updated, keeping its
        // other entries. If the dictionary is null, a new one is created holding only this entry.
        if (mailFolder.AdditionalData != null)
        {
            mailFolder.AdditionalData[mailMetaData.Key] = mailMetaData.Value; // add array key mailFolersDetails with object MailFolderMetadata
            return; 
        }
        mailFolder.AdditionalData = new Dictionary<string, object>();
        mailFolder.AdditionalData.Add(mailMetaData);
    }

    /// <summary>
    /// Returns null for a null argument and for any name outside the eleven cases below, such as
    /// Calendar.
    /// </summary>
    private WellKnownMailFolderName? MapWellKnownFolderName(WellKnownFolderName? ewsWellKnownFolderName)
    {
        if (ewsWellKnownFolderName == null)
        {
            return null;
        }

        if (ewsWellKnownFolderName != null)
        {
            var value = (WellKnownFolderName)ewsWellKnownFolderName;
            switch (value)
            {
                case WellKnownFolderName.DeletedItems:
                    return WellKnownMailFolderName.DeletedItems;
                case WellKnownFolderName.Drafts:
                    return WellKnownMailFolderName.Drafts;
                case WellKnownFolderName.Inbox:
                    return WellKnownMailFolderName.Inbox;
                case WellKnownFolderName.JunkEmail:
                    return WellKnownMailFolderName.JunkEmail;
                case WellKnownFolderName.Outbox:
                    return WellKnownMailFolderName.Outbox;
                case WellKnownFolderName.MsgFolderRoot:
                    return WellKnownMailFolderName.MsgFolderRoot;
                case WellKnownFolderName.RecoverableItemsDeletions:
                    return WellKnownMailFolderName.RecoverableItemsDeletions;
                case WellKnownFolderName.SearchFolders:
                    return WellKnownMailFolderName.SearchFolders;
                case WellKnownFolderName.SentItems:
                    return WellKnownMailFolderName.SentItems;
                case WellKnownFolderName.SyncIssues:
                    return WellKnownMailFolderName.SyncIssues;
                case WellKnownFolderName.ConversationHistory:
                    return WellKnownMailFolderName.ConversationHistory;
            }
        }

        return null;
    }


    /// <summary>
    /// Only first-class properties are requested. If SynchronizationToken or its DeltaToken is
    /// null, EWS gets no sync state and returns the hierarchy from the start. Otherwise it returns
    /// only the changes since that token.
    /// </summary>
    private Task<ChangeCollection<FolderChange>> GetSynchronizeFolderAsync()
    {
        FolderId folderId = new(WellKnownFolderName.MsgFolderRoot);

        return _exchangeService.SyncFolderHierarchy(folderId, PropertySet.FirstClassProperties, SynchronizationToken?.DeltaToken);
    }

    /// <summary>
    /// The task is returned without being awaited, so a failure reaches the caller when it awaits
    /// the result.
    /// </summary>
    private Task<FindFoldersResults> GetContactFolders()
    {
        // Deep traversal returns every folder under MsgFolderRoot whose folder class is exactly
        // "IPF.Contact". int.MaxValue asks for every match in a single page.
        return _exchangeService.FindFolders(WellKnownFolderName.MsgFolderRoot, new SearchFilter.IsEqualTo(FolderSchema.FolderClass, "IPF.Contact"),
            new FolderView(int.MaxValue){Traversal = FolderTraversal.Deep});
    }
}
