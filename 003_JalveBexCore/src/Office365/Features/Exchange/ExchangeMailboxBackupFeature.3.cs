/*
 * Downloads the MIME content of a batch of Exchange messages and turns it into stage objects for
 * the backup pipeline. GetObjectData sends every item id in the batch to the REST API in one call.
 * It then merges the per-message "not found" and "MIME conversion failed" flags into the input
 * records through a dictionary keyed by item id. For each returned message it builds a StageObject
 * whose ContentLoader serves the downloaded bytes on demand. The constructor prepares a retry
 * policy for message stream reads.
 */
using Akka.Actor;
using Akka.Streams.Dsl;
using JalveBex.Core.Config.Office365;
using JalveBex.Core.Data.Enums;
using JalveBex.Core.Infrastructure.Config;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Infrastructure.Errors;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Misc;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Maestro.Checkpoint;
using JalveBex.Core.Maestro.JobRequest;
using JalveBex.Core.Maestro.JobStatus;
using JalveBex.Core.Maestro.RunBook;
using JalveBex.Core.Office365.Api;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.ExchangeWebChangeList;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Exchange;
using JalveBex.Core.Office365.Infrastructure.Models;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Polly;
using Serilog;
using Item = Microsoft.Exchange.WebServices.Data.Item;
using Task = System.Threading.Tasks.Task;

namespace JalveBex.Core.Office365.Features.Exchange;

/// <summary>
/// Office365 Exchange Mailbox Backup
/// </summary>
internal partial class ExchangeMailboxBackupFeature : BackupFeatureAkkaBase<MailFolder, MessageItem>, IBackupTask
{
    /// <summary>
    /// The input item ids must be unique, because ToDictionary throws on a duplicate id.
    /// </summary>
    protected override async Task<List<StageObject<MessageItem>>> GetObjectData(
        IEnumerable<(ProtectedObjectDetails Protect, MessageItem UpdatedItem, Office365ChangeType ChangeType, string ObjectPath,
            FileMetadataResponse FileMetadataResponse, bool IsMissing, Exception Exception, bool ShouldSkip)> data)
    {
        // Attempt group download
        var messagesDict = data.ToDictionary(d => d.UpdatedItem.Id);
        
        // Results are matched back to inputs by Id, so any returned Id absent from the batch makes
        // the lookup below throw.
        var messages = await _office365RestApi.GetMessagesBytesResponseAsync(Task.Factory.CancellationToken, Config.ExchangeOnline.ApplicationId, _serviceLocatorHelpers.ResourceId,
            _serviceLocatorHelpers.ValidExmlCaller, _messageContent,
            data.Select(d => d.UpdatedItem.Id).ToList(), Config.ExchangeOnline.UserGuid);

        // Update old data records
        foreach (var b in messages)
        {
            // The record is a value tuple, so this is a copy and the flag changes below affect
            // only the copy.
            var record = messagesDict[b.Id];

            if (b.NotFound)
            {
                record.IsMissing = true;
                record.ShouldSkip = true;
            }

            // A message flagged both NotFound and MimeConversionFailed ends up marked missing and
            // skipped, and it also gets the conversion error recorded.
            if (b.MimeConversionFailed)
            {
                record.IsMissing = true;
                record.ShouldSkip = true;
                ErrorHandler.SetError(b.Id, ErrorCode.EwsMimeContentConversionFailed);
            }

            // Writes the changed copy back; without this, the missing and skip flags would be lost
            // before the stage objects are built.
            messagesDict[b.Id] = record;
        }

        // Create new data records
        return
        (
            from b in messages
            let key = b.Id
            let item = messagesDict[key].UpdatedItem
            let change = messagesDict[key].ChangeType
            let itemDisplayName = messagesDict[key].ObjectPath
            let depth = messagesDict[key].FileMetadataResponse
            let missing = messagesDict[key].IsMissing
            let exception = messagesDict[key].Exception
            let skip = messagesDict[key].ShouldSkip
            select new StageObject<MessageItem>
            {
                // Only messages present in the API response produce stage objects, so inputs the
                // response omits yield nothing.
                Item = item,
                ChangeType = change,
                DisplayName = itemDisplayName,
                ThisObject = depth,
                ContentLoader = () =>
                {
                    // A skipped item with no cached Content returns a null stream and type, for
                    // example a message reported NotFound.
                    if (skip && item.Content == null)
                        return Task.FromResult<(Stream ContentStream, string ContentType)>((null, null));

                    var content = new MemoryStream();

                    // With no MIME bytes returned, the loader also returns a null pair instead of
                    // an empty stream.
                    if (b.MimeContent == null)
                    {
                        return Task.FromResult<(Stream ContentStream, string ContentType)>((null, null));
                    }

                    // The stream wraps the byte array returned by the API, and the content is
                    // labelled "MSG".
                    content = new MemoryStream(b.MimeContent);

                    // Return stream and content type
                    return Task.FromResult<(Stream ContentStream, string ContentType)>((content, "MSG"));
                }
            }
        ).ToList();
    }

    /// <summary>
    /// Retry policy for reading message streams, created once per feature instance.
    /// </summary>
    private readonly Policy<Stream> _pipeline;
    
    public ExchangeMailboxBackupFeature(IConfig config, IErrorHandler errorHandler, IServiceLocatorHelpers serviceLocatorHelpers, IRetryPolicies retryPolicies,
        IExchangeOnlineRestApi office365RestApi, ISelridorClient selridorClient, IGenericHelpers genericHelpers, IServiceProvider serviceProvider,
        IGraphClientHelpers graphHelpers, ICheckpointManager checkpointManager)
        : base(config, errorHandler, serviceLocatorHelpers, retryPolicies, office365RestApi, selridorClient, genericHelpers, serviceProvider, graphHelpers, checkpointManager)
    {
        // Built from the injected retry policies under the "Office365/GetMessageStreamAsync" key,
        // using intermittent backoff.
        _pipeline = _retryPolicies.RetryBackoffIntermittent("Office365/GetMessageStreamAsync");
    }
}
