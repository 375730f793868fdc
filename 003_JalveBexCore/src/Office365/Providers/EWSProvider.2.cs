/*
 * Fetches batches of Exchange items over EWS by their ids, returning either just their unique ids
 * or their first-class properties mapped into backup message records. Both methods refresh the
 * token, bind the whole id list in one call and branch on the overall result: on success each
 * response is yielded, otherwise no item is yielded and the responses are logged instead. The
 * properties method also watches the bind for hangs, runs it through a throttling wrapper,
 * converts Teams MIME content when asked, and filters Teams items by source. A failure while
 * mapping one item is turned into an error record rather than ending the stream.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using JalveBex.CLI.Core;
using JalveBex.Core.Data.Features;
using JalveBex.Core.Data.Mappers;
using JalveBex.Core.Infrastructure.Configs;
using JalveBex.Core.Infrastructure.Constants;
using JalveBex.Core.Infrastructure.Extensions;
using static JalveBex.Core.Infrastructure.Helpers.DebugHelper;
using JalveBex.Core.Infrastructure.Providers.Interfaces;
using JalveBex.Core.Infrastructure.Services;
using JalveBex.Core.Office365.DTO.Constants;
using JalveBex.Core.Office365.DTO.EWS;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Configs;
using JalveBex.Core.Office365.Infrastructure.Constants;
using JalveBex.Core.Office365.Infrastructure.Converters;
using JalveBex.Core.Office365.Infrastructure.Mappers;
using JalveBex.Core.Office365.Infrastructure.Providers;
using JalveBex.Core.Office365.Infrastructure.Providers.Interfaces;
using JalveBex.Core.Office365.Infrastructure.ScopeSelectors;
using JalveBex.Core.Office365.Infrastructure.Services.Code;
using Microsoft.Exchange.WebServices.Data;
using Serilog;
using Polly;
using EWS = Microsoft.Exchange.WebServices.Data;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;

namespace JalveBex.Core.Office365.Providers;

public partial class EWSProvider(
    ILogger logger,
    IFeatureHelper featureHelper,
    GraphProviderFactory providerFactory,
    IEmailHelper emailHelper,
    ICloudPath cloudPath,
    IHttpClientService httpClientService)
    : BaseProvider(logger, featureHelper, providerFactory, emailHelper, cloudPath, httpClientService), IEWSProvider
{
    /// <summary>
    /// Lazily yields the unique id of each bound item; nothing is requested from the server until
    /// the caller starts enumerating, and only the Id property is fetched.
    /// </summary>
    public async IAsyncEnumerable<string> BatchGetMessageIds(List<ItemId> itemIds)
    {
        RefreshTokenIfExpired();

        var responses = await _exchangeService.BindToItems(itemIds, new PropertySet(ItemSchema.Id));
        // If any single item fails, no id from the batch is yielded. Responses are paired with the
        // requested ids by position so each log line names the requested id, and not-found items
        // are dropped without logging.
        if (responses.OverallResult == ServiceResult.Success)
            foreach (var item in responses)
                yield return item.Item.Id.UniqueId;
        else
            foreach (var (item, id) in responses.Zip(itemIds, (item, id) => (item, id))
                         .Where(d => d.item.ErrorCode != ServiceError.ErrorItemNotFound))
                Logger.Error(
                    "Can't get email {EmailId}. Error Code: {ErrorCode}. Error Message: {ErrorMsg}",
                    id.UniqueId, item.ErrorCode, item.ErrorMessage);
    }

    /// <summary>
    /// Binds the items in one call and yields one record per email item, in response order,
    /// skipping non-email items and filtered Teams items.
    /// </summary>
    public async IAsyncEnumerable<DetailsBackupMessage> BatchGetMessageProperties(
        List<ItemId> itemIds,
        string folderId,
        bool isTeams = false,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        TeamSource teamSource = TeamSource.Chat,
        Action<TimeSpan>? onThrottling = null)
   {
        RefreshTokenIfExpired();

        // Declared with await using, so the hang watcher is disposed when enumeration ends or is
        // abandoned.
        await using var hangHelper =
            new HangHelper(Logger, nameof(EWSProvider), $"BatchGetMessageProperties({folderId})");

        ServiceResponseCollection<GetItemResponse>? responses = null;
        try
        {
            hangHelper.Start();
            // MIME content is requested only for Teams, because the Teams converter reads it;
            // plain mail needs only the first-class properties.
            responses = await CatchEwsThrottlingAsync(
                () => _exchangeService.BindToItems(itemIds, isTeams
                    ? new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.MimeContent)
                    : new PropertySet(BasePropertySet.FirstClassProperties)), onThrottling,
                cancellationToken);
        }
        finally
        {
            // Stopped in finally so the watcher ends even when the bind throws or the throttling
            // wrapper gives up.
            hangHelper.Stop();
        }

        // Unlike BatchGetMessageIds, the failure branch below logs every response, including
        // not-found ones.
        if (responses.OverallResult == ServiceResult.Success)
            foreach (var item in responses)
            {
                // The runtime type name is logged for skipped items and passed into the record as
                // messageCalendarMethod.
                var contentType = item.Item.GetType().Name;
                var email = item.Item as EWS.EmailMessage;

                // Items that are not email messages, for example other item types in the folder,
                // are skipped with a warning.
                if (email == null)
                {
                    Logger.Warning(
                        "Message {UniqueId} is not a EmailMessage type but is a {MessageCalendarMethod}",
                        item.Item.Id.UniqueId, contentType);
                    continue;
                }

                DetailsBackupMessage result;
                try
                {
                    // Stays null for non-Teams batches, so the record carries no converted Teams
                    // model.
                    var teamsBackupModel = default(TeamsEmail);
                    if (isTeams)
                    {
                        teamsBackupModel = await TeamsConverter.ConvertAsync(email.MimeContent.Content);
                        // When conversion returns null, ChannelType is null, so none of the skip
                        // tests below match and the item is kept with a null Teams model.
                        if (teamsBackupModel != null)
                        {
                            teamsBackupModel.ExternalApi = ExternalApiType.EWS;
                        }
                        //find calendar items and skip by definition
                        if (teamsBackupModel?.ChannelType == "meeting" ||
                            (teamSource == TeamSource.Chat && teamsBackupModel?.ChannelType == "space") ||
                            (teamSource == TeamSource.AdvancedMessages && teamsBackupModel?.ChannelType == "chat"))
                        {
                            // Skipping happens inside the try, so a skipped item yields nothing at
                            // all. For example, with TeamSource.Chat a "space" item is skipped and
                            // a "chat" item kept; "meeting" items are skipped for every source.
                            continue;
                        }
                    }

                    // Recipient collections are reduced to address strings, and a null collection
                    // leaves the list null.
                    var emailMessage = new EmailMessage
                    {
                        Id = email.Id,
                        ParentFolderId = email.ParentFolderId.UniqueId,
                        DateTimeSent = TryGetEmailProperty<DateTime>(email, "DateTimeSent"),
                        DateTimeReceived = TryGetEmailProperty<DateTime>(email, "DateTimeReceived"),
                        LastModifiedTime = TryGetEmailProperty<DateTime>(email, "LastModifiedTime"),
                        From = TryGetEmailProperty<EmailAddress?>(email, "From"),
                        ToRecipients = TryGetEmailProperty<EmailAddressCollection?>(email,
                            "ToRecipients")?.Select(s => s.Address)
                            .ToList(),
                        CcRecipients = TryGetEmailProperty<EmailAddressCollection?>(email,
                            "CcRecipients")?.Select(s => s.Address)
                            .ToList(),
                        BccRecipients = TryGetEmailProperty<EmailAddressCollection?>(email,
                            "BccRecipients")?.Select(s => s.Address)
                            .ToList(),
                        Subject = TryGetEmailProperty<string?>(email, "Subject"),
                        Size = TryGetEmailProperty<int>(email, "Size"),
                        HasAttachments = TryGetEmailProperty<bool>(email, "HasAttachments")
                    };

                    result = new DetailsBackupMessage(emailMessage, Office365ChangeType.None,
                        teamsConvertedMessage: teamsBackupModel,
                        messageCalendarMethod: contentType);
                }
                catch (Exception ex)
                {
                    // Any exception from conversion or mapping is recorded against the item id,
                    // and a minimal record with the requested folderId and the exception is
                    // yielded so the caller still sees the item.
                    Logger.WarningWithSource(ex, "Can't get message properties");
                    _featureHelper.ErrorHandler.SetError(email.Id.UniqueId, ex);

                    result = new DetailsBackupMessage(
                        new EmailMessage { Id = email.Id, ParentFolderId = folderId },
                        Office365ChangeType.None, exception: ex);
                }

                Logger.DebugWithSource("Process object with Id: {Id}",
                    result.EmailMessage.Id?.UniqueId ?? string.Empty);
                // The yield sits outside the try, because C# does not allow yield return inside a
                // try block that has a catch; that is why result is assigned in both branches
                // first.
                yield return result;
            }
        else
            foreach (var (item, id) in responses.Zip(itemIds, (item, id) => (item, id)))
                Logger.Error(
                    "Can't get email {UniqueId}. Error Code: {ErrorCode}. Error Message: {ErrorMessage}",
                    id.UniqueId, item.ErrorCode, item.ErrorMessage);
    }
}
