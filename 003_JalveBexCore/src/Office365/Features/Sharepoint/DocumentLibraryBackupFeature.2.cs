/*
 * Lists the files of each given SharePoint drive that appear in a caller-supplied set of
 * unprotected items, pairing each one with its drive and that drive's synchronization token. For
 * every drive it takes the stored token or builds a new one, then retries the full file listing
 * until it succeeds or fails with a faulted status. It marks the token as a completed full backup,
 * and then yields the matching files one at a time as the consumer pulls them.
 */
using System.Runtime.CompilerServices;
using JalveBex.Core.Data.DataManager;
using JalveBex.Core.Data.Tasks.Entities;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Mapper;
using JalveBex.Core.Office365.DTO.SharePoint;
using JalveBex.Core.Office365.IO;
using JalveBex.Core.Office365.State;
using JalveBex.Core.Tasks;
using JalveBex.Core.Tasks.Entities;
using JalveBex.Core.Utils;
using Microsoft.Graph;
using JalveBex.Core.IO;
using JalveBex.Core.Office365.DTO.Exchange;
using Serilog;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Sharing;
using JalveBex.Core.Cloud.Extensions;
using JalveBex.Core.Cloud.Entities;
using JalveBex.Core.Configuration;
using JalveBex.Core.Office365.Utils;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
    {
        private async IAsyncEnumerable<(Drive, SynchronizationToken, DriveItem)> ListUnprotectedItems(
            IEnumerable<Drive> drives,
            IReadOnlyDictionary<string, SynchronizationToken> sourceSynchronizationTokens,
            ISharePointCloudTask cloudTask,
            IReadOnlyDictionary<string, DriveItem> unprotectedItems
        )
        {
            IEnumerator<Drive> enumerator = drives.GetEnumerator();

            while (enumerator.MoveNext())
            {
                // Cancellation is checked once per drive and on each retry, not between yielded
                // files.
                if (cloudTask.CancellationTokenSource.IsCancellationRequested)
                    yield break;

                Drive drive = enumerator.Current;
                // The dictionary indexer throws if the drive id is not a key; a key mapped to null
                // is handled below.
                SynchronizationToken sourceSynchronizationToken = sourceSynchronizationTokens[drive.Id];
                if (sourceSynchronizationToken == null)
                {
                    Log.Information("Di {FileName} di {User} non ha token, va rifatto il backup completo", drive.Name, drive.Owner.User.DisplayName);

                    // A drive with no token gets a new one, so the result always carries a usable
                    // token.
                    sourceSynchronizationToken = new SynchronizationToken
                    {
                        SourceId = drive.Id,
                        AccountId = drive.Owner.User.Id,
                        ProtocolVersion = cloudTask.CloudClient.ProtocolVersion
                    };
                }

                List<DriveItem> files = null;

                bool isOk = false;

                // Any ServiceException whose status is not in FaultedHttpStatusCodes is swallowed
                // and retried after one second. This repeats with no attempt limit. Other
                // exception types propagate.
                while (!isOk)
                {
                    if (cloudTask.CancellationTokenSource.IsCancellationRequested)
                        yield break;

                    try
                    {
                        files = await ListAllFiles(cloudTask, drive.Id);

                        Log.Information($"1^ Run di {drive.Owner.User.DisplayName} ({files.Count} File modificati)");

                        // The token is updated as soon as the listing succeeds, before any file of
                        // this drive is yielded.
                        sourceSynchronizationToken.FullBackupCompleted = true;
                        sourceSynchronizationToken.Token = null;
                        sourceSynchronizationToken.LastRun = cloudTask.CloudClient.State.StartTime;

                        isOk = true;
                    }
                    catch (ServiceException serviceException)
                    {
                        if (Constants.FaultedHttpStatusCodes.Contains(serviceException.ResponseStatusCode))
                            throw serviceException;
                    }

                    if (!isOk)
                        await Task.Delay(1000);
                }

                // Because && binds tighter than ||, any item with File set passes. A remote item
                // passes only when its remote File is set and neither it nor its remote item is a
                // root or a folder.
                foreach (DriveItem file in files.Where(f => f.File != null || f.RemoteItem?.File != null && f.Root == null && f.RemoteItem.Root == null && f.Folder == null && f.RemoteItem.Folder == null))
                {
                    DriveItem remoteFile = file.RemoteItem;

                    // Shared items are matched by their remote item's id, not their local id.
                    string synchronizationFileId = remoteFile == null ? file.Id : remoteFile.Id;

                    // Only ids present as keys in unprotectedItems are yielded.
                    if (!unprotectedItems.ContainsKey(synchronizationFileId))
                        continue;

                    yield return (drive, sourceSynchronizationToken, file);
                }
            }
        }
    }
}
