/*
 * Streams a user's group and one-on-one Teams chats, and their chat messages, from Microsoft Graph
 * one page at a time, and prepares each converted message for backup. Chat messages go through
 * ToDetailsBackupMessageAsync and are then passed, one by one, to DecorateChatWithActionFlow. That
 * method uses the class's REST service to find objects already protected under the message's
 * unique id, and from them sets the action and the stored source and parent ids. Failures other
 * than task interruptions are recorded on the message instead of ending the stream.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Azure.Core;
using JalveBex.Core.Cloud.Http.Extensions;
using JalveBex.Core.Cloud.Settings;
using JalveBex.Core.Infrastructure.Authentication;
using JalveBex.Core.Infrastructure.Blocks.Managers;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Infrastructure.Integrations.Graph.Providers;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.Enums;
using JalveBex.Core.Selridor.Executor.Factory;
using JalveBex.Core.Selridor.Executor.ObjectMetadataHandler;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Subscription;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Features.OneDriveWorkers;
using JalveBex.Core.Office365.Infrastructure.ErrorManagement.Exceptions;
using JalveBex.Core.Office365.Infrastructure.ErrorManagement.Extensions;
using JalveBex.Core.Office365.Infrastructure.ErrorManagement.Managers;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;
using MimeKit;
using MimeKit.Text;
using Newtonsoft.Json;
using Serilog;
using Attachment = Microsoft.Graph.Attachment;
using EmailAddress = JalveBex.Core.Office365.DTO.EWS.EmailAddress;
using EmailFolder = JalveBex.Core.Office365.DTO.EWS.EmailFolder;
using EmailMessage = JalveBex.Core.Office365.DTO.EWS.EmailMessage;
using Office365ChangeType = JalveBex.Core.Office365.Enums.Office365ChangeType;

namespace JalveBex.Core.Office365.Features.Teams.Backup
{
    public partial class TeamsUserChatsBackupFeature(FeatureHelper featureHelper, IO365TokenManager tokenManager,  ISelridorDatasetExecutorFactory executorFactory) : BackupFeatureBase(featureHelper), IBackupTask
    {
        /// <summary>
        /// Each page is yielded lazily, so the next page is requested only when the caller iterates
        /// past the current one. The first page is enumerated from the collection itself and later
        /// pages through CurrentPage.
        /// </summary>
        private async IAsyncEnumerable<Chat> GetTeamsPrivateChats(string userId, [EnumeratorCancellation] CancellationToken token)
        {
            var chats = await _graphProvider.GraphClient.Users[userId].Chats.Request().GetAsync(token);
            
            foreach (var chat in chats.Where(x => x.ChatType == ChatType.Group || x.ChatType == ChatType.OneOnOne))
            {
                yield return chat;
            }

            // Paging stops when Graph returns no next-page request, and each page request receives
            // the cancellation token.
            while (chats.NextPageRequest != null)
            {
                chats = await chats.NextPageRequest.GetAsync(token);
                
                foreach (var chat in chats.CurrentPage.Where(x => x.ChatType == ChatType.Group || x.ChatType == ChatType.OneOnOne))
                {
                    yield return chat;
                }
            }
        }
        
         /// <summary>
         /// Only regular messages are kept, so other message types are skipped. Each kept message
         /// is converted with privateChannel passed through unchanged, and any conversion that
         /// returns null is left out of the stream.
         /// </summary>
         private async IAsyncEnumerable<DetailsBackupMessage> GetTeamsMessagesAsync(string uid, [EnumeratorCancellation] CancellationToken token, IUserCloudTask cloudTask, bool privateChannel)
        {
            var mail = await _graphProvider.GraphClient.Users[uid].Chats.GetAllMessages().Request().GetAsync(token);
            
            foreach(var message in mail.Where(x => x.MessageType == ChatMessageType.Message))
            {
               var detailMessage = await ToDetailsBackupMessageAsync(cloudTask, message, privateChannel);

               if (detailMessage is not null)
               {
                   yield return detailMessage;
               }
            }
     
            while (mail.NextPageRequest != null)
            {
                mail = await mail.NextPageRequest.GetAsync(token);
            
                // The filtered page is materialised with ToList before the conversions are awaited
                // one at a time.
                var page = mail.CurrentPage.Where(x => x.MessageType == ChatMessageType.Message).ToList();

                foreach(var message in page)
                {
                    var detailMessage = await ToDetailsBackupMessageAsync(cloudTask, message, privateChannel);
                    if (detailMessage is not null)
                    {
                        yield return detailMessage;
                    }
                }
            }
        }

        private async Task<DetailsBackupMessage> DecorateChatWithActionFlow(DetailsBackupMessage message, ICloudTask cloudTask)
        {
            // Messages that ShouldProcess rejects because of their recorded exception are returned
            // as they came in, with no lookup.
            if (!ShouldProcess(message.Exception))
            {
                return message;
            }
            
            var ewsMessage = message.EmailMessage;
            // The id is read before the try block, so a missing id throws to the caller instead of
            // being caught and turned into an error message below.
            var messageUniqueId = ewsMessage.Id?.UniqueId ?? throw new InvalidOperationException("Missing id");

            try
            {
                featureHelper.Logger.Verbose("Start decorate message {ExternalSourceId}", messageUniqueId);
                // Every action other than Delete, including None, becomes Create.
                var operation = message.Action == Office365ChangeType.Delete ? Office365ChangeType.Delete : Office365ChangeType.Create;
                    
                // When several protected objects share the external id, the last one returned is
                // used. When there are none, sourceId and sourceParent stay null.
                var protectedDetails = (await _restService.GetProtectedObjectsByExternalIdAsync(messageUniqueId, cloudTask.CancellationSource.Token)).LastOrDefault();
                var sourceId = protectedDetails?.Guid;
                var sourceParent = protectedDetails?.ParentGuid;
                    
                featureHelper.Logger.Verbose("Finish Decorate message {ExternalSourceId} - {Action}", messageUniqueId, operation);

                // The attachments, calendar method, exception, Teams email and chat message are
                // carried over from the input message.
                return new DetailsBackupMessage(ewsMessage, operation, 
                    message.AttachmentsInformation, sourceId, null, message.MessageCalendarMethod, message.Exception,
                    message.TeamsEmail, sourceParent, message.TeamsChatMessage);
            }
            catch (Exception ex)
            {
                // TaskStateHandler decides which exceptions must stop the task, and these are
                // rethrown with their stack trace kept.
                if (TaskStateHandler.ShouldInterruptTask(ex))
                {
                    throw;
                }
                
                featureHelper.Logger.ErrorWithSource(ex, "has thrown an exception", "TeamsChannelMessageBackupFeature", "DecorateChatWithActionFlow");
                featureHelper.ErrorHandler.SetError(messageUniqueId, ex);
                
                // On failure the message is returned with action None, the caught exception
                // attached and the ids and Teams email cleared, so later steps can see the error
                // while the message stream continues.
                return new DetailsBackupMessage(ewsMessage, Office365ChangeType.None, 
                    message.AttachmentsInformation, null, null, message.MessageCalendarMethod, ex,
                    null, null, message.TeamsChatMessage);
            }
        }
    }
}
