/*
 * Wraps Microsoft Graph calls for Teams: reading groups, teams, channel and chat messages and chat
 * tabs; creating, updating and deleting teams, channels, members and tabs; and importing teams,
 * channels and messages in migration mode. Every method reaches Graph through the injected
 * provider's GraphClient, except one CreateTeamAsync overload that uses BetaGraphClient. List
 * methods are async streams that fetch the first page, yield its items, then follow
 * NextPageRequest until it is null, so later pages are requested only as the caller keeps
 * iterating. Completing a migration is a separate call that MigrationTeamAsync and
 * MigrationChannelAsync make themselves only when IsCompletedMigration is set. The delete and
 * member-removal methods catch any exception, log it and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Office365.DTO.Teams;
using JalveBex.Core.Office365.Handlers;
using JalveBex.Core.Office365.Handlers.GraphHandlers;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using Microsoft.Graph;
using Serilog;

namespace JalveBex.Core.Office365.Providers.TeamsProviders
{
    /// <summary>
    /// Keeps only the injected services and two constants; each method builds its own Graph
    /// request, so no state carries over from one call to the next.
    /// </summary>
    public class TeamsProvider : ITeamsProvider, IAsyncDisposable
    {
        private readonly ErrorHandler _errorHandler;
        /// <summary>
        /// Media type given to the bodies built by CreateStringContent; it is also that method's
        /// default parameter value.
        /// </summary>
        private const string JsonContentType = "application/json";
        /// <summary>
        /// Source of the Graph clients used by every method; its GraphClient also supplies the
        /// HttpProvider and serializer used by the hand-built POST requests.
        /// </summary>
        private readonly IMSGraphProvider _graphProvider;

        /// <summary>
        /// Bound as the teams app of every tab that AddTeamsTabAsync creates.
        /// </summary>
        private const string HtmlTeamsAppUrl =
            "https://graph.microsoft.com/v1.0/appCatalogs/teamsApps/YOUR_TEAMS_APP_ID";

        private readonly ILogger _logger;

        public TeamsProvider(ILogger logger, IMSGraphProvider graphProvider, ErrorHandler errorHandler)
        {
            _logger = logger;
            _graphProvider = graphProvider;
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// Streams the conversations of the group idGroup; the first page is requested on the first
        /// MoveNextAsync, and each further page only when the caller has consumed the one before.
        /// </summary>
        public async IAsyncEnumerable<Conversation> GetGroupConversationsAsync(string idGroup,
            CancellationToken? token = null)
        {
            // A null token becomes CancellationToken.None here and in every later call of this
            // class.
            var page = await _graphProvider.GraphClient.Groups[idGroup].Conversations.Request()
                .GetAsync(token ?? CancellationToken.None);

            foreach (var item in page.CurrentPage)
            {
                yield return item;
            }

            // NextPageRequest is null on the last page, which ends the stream.
            while (page.NextPageRequest != null)
            {
                page = await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);

                foreach (var item in page.CurrentPage)
                {
                    yield return item;
                }
            }
        }
        
        /// <summary>
        /// Reads the group with its Team navigation property expanded and returns only that
        /// property, so the caller gets the team that belongs to the group.
        /// </summary>
        public async Task<Team> GetTeamGroupAsync(string idGroup, CancellationToken? token = null)
        {
            var response = await _graphProvider.GraphClient.Groups[idGroup].Request().Expand(g => g.Team).GetAsync(token ?? CancellationToken.None);

            return response.Team;
        }

        /// <summary>
        /// Creates a channel in migration mode, which lets CreatedDateTime carry the source
        /// system's timestamp instead of the current time.
        /// </summary>
        public async Task<Channel> MigrationChannelAsync(ChannelMigrationInformation migrationInformation,
            CancellationToken? token = null)
        {
            var channel = new Channel
            {
                MembershipType = migrationInformation.MembershipType,
                Description = migrationInformation.Description,
                DisplayName = migrationInformation.DisplayName,
                CreatedDateTime = migrationInformation.CreatedDateTime,
                AdditionalData = new Dictionary<string, object>
                {
                    { "@microsoft.graph.channelCreationMode", "migration" }
                }
            };

            var graphServiceTeamsCollectionRequest = _graphProvider.GraphClient.Teams[migrationInformation.IdTeam].Channels.Request();

            var createdChannel = await graphServiceTeamsCollectionRequest.AddAsync(channel, token ?? CancellationToken.None);

            // When the add returns null, or when IsCompletedMigration is false, the channel is
            // left in migration mode so more messages can still be imported into it.
            if (createdChannel != null && migrationInformation.IsCompletedMigration)
            {
                // Completing migration ends migration mode for the new channel; it runs only after
                // the channel exists, since it needs createdChannel.Id.
                await ChannelCompleteMigrationAsync(migrationInformation.IdTeam, createdChannel.Id, token);
            }
            
            return createdChannel;
        }

        /// <summary>
        /// Imports one message into a channel with its original timestamp and sender by posting a
        /// hand-built body instead of the SDK's typed ChatMessage.
        /// </summary>
        public async Task<Message> MigrationMessageAsync(MessageMigrationInformation migrationInformation,
            CancellationToken? token = null)
        {
            // The sender is required, since its Id, DisplayName and UserIdentityType go into the
            // From block; a null User stops the call before any request is sent.
            if (migrationInformation.User == null)
            {
                throw new ArgumentNullException("User");
            }

            // The SDK builder is used only to produce an HttpRequestMessage with the messages URL
            // of this team and channel; method and content are set below.
            var httpRequestMessage = _graphProvider.GraphClient.Teams[migrationInformation.IdTeam].Channels[migrationInformation.IdChannel].Messages.Request().GetHttpRequestMessage();

            httpRequestMessage.Method = HttpMethod.Post;
            // MigrationChatMessage and its nested types shape the JSON body; CreateStringContent
            // serializes them with the Graph client's serializer and labels them application/json.
            httpRequestMessage.Content = CreateStringContent(new MigrationChatMessage
            {
                CreatedDateTime = migrationInformation.CreatedDateTime,
                From = new MigrationChatIdentity
                {
                    User = new MigrationChatUser
                    {
                        Id = migrationInformation.User.Id,
                        DisplayName = migrationInformation.User.DisplayName,
                        UserIdentityType = migrationInformation.User.UserIdentityType
                    }
                },
                Body = new MigrationChatBody
                {
                    ContentType = migrationInformation.ContentType,
                    Content = migrationInformation.Content
                }
            }, JsonContentType);

            // Sent through the client's HttpProvider rather than a plain HttpClient, with the full
            // body read so that it can be deserialized below.
            var response = await _graphProvider.GraphClient.HttpProvider.SendAsync(httpRequestMessage,
                HttpCompletionOption.ResponseContentRead, token ?? CancellationToken.None);

            // The response body is turned into a Message with the same serializer; the status code
            // is not checked here.
            return _graphProvider.GraphClient.HttpProvider.Serializer.DeserializeObject<Message>(
                await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Creates a team in migration mode from the standard template, waits for Graph's
        /// asynchronous creation to finish, and then returns the team read back with its primary
        /// channel.
        /// </summary>
        public async Task<Team> MigrationTeamAsync(TeamMigrationInformation migrationInformation,
            CancellationToken? token = null)
        {
            // CreatedDateTime is set to the current UTC time, not to a value taken from
            // migrationInformation.
            var migrationTeam = new Team
            {
                CreatedDateTime = DateTimeOffset.UtcNow,
                DisplayName = migrationInformation.DisplayName,
                Description = migrationInformation.Description,
                AdditionalData = new Dictionary<string, object>
                {
                    { "template@odata.bind", $"https://graph.microsoft.com/v1.0/teamsTemplates('standard')" },
                    { "@microsoft.graph.teamCreationMode", "migration" }
                }
            };

            // Like MigrationMessageAsync, the SDK builder supplies only the teams URL; the POST
            // body is the serialized migrationTeam.
            var httpRequestMessage = _graphProvider.GraphClient.Teams.Request().GetHttpRequestMessage();

            httpRequestMessage.Method = HttpMethod.Post;
            httpRequestMessage.Content = CreateStringContent(migrationTeam, "application/json");

            // Only the status line and headers are needed, since the team id and operation come
            // from the Location header, so the call returns once headers arrive.
            var httpResponseMessage =
                await _graphProvider.GraphClient.HttpProvider.SendAsync(httpRequestMessage,
                    HttpCompletionOption.ResponseHeadersRead, token ?? CancellationToken.None);

            // Team creation is asynchronous and answers 202 Accepted; any other status, including
            // 201 or an error code, ends the call with InvalidOperationException.
            if (httpResponseMessage.StatusCode != HttpStatusCode.Accepted)
                throw new InvalidOperationException();

            // TryParseId takes the second "/" segment of the Location value; for
            // "/teams('abc')/operations('op1')" that is "teams('abc')", which becomes "abc".
            if (TryParseId(httpResponseMessage?.Headers.Location.OriginalString, out var id))
            {
                // The Location header also names the creation's operation, "/teams('id')/operations('x')";
                // the team can be used only once that operation has left NotStarted and InProgress.
                var operationRequest = _graphProvider.GraphClient.Teams[id].Operations[httpResponseMessage.Headers.Location.OriginalString.Split("operations('")[1].TrimEnd('\'', ')')].Request();
                // The operation id is cut from the same Location value:
                // "/teams('abc')/operations('op1')" split on "operations('" leaves "op1')", and
                // trimming quotes and parentheses gives "op1".
                TeamsAsyncOperation operation;
                // Polls the operation every 10 seconds until its status leaves NotStarted and
                // InProgress; cancelling the token ends the wait during either the request or the
                // delay.
                while ((operation = await operationRequest.GetAsync(token ?? CancellationToken.None)).Status is TeamsAsyncOperationStatus.NotStarted or TeamsAsyncOperationStatus.InProgress)
                    await Task.Delay(TimeSpan.FromSeconds(10), token ?? CancellationToken.None);

                // Failed or any other final status ends in an exception whose message carries the
                // operation error's message and code when present.
                if (operation.Status != TeamsAsyncOperationStatus.Succeeded)
                    throw new InvalidOperationException($"Failed to create team: {operation.Error?.Message} ({operation.Error?.Code})");

                // Completion runs only after the creation operation has succeeded, since the team
                // must exist before its migration mode can end.
                if (migrationInformation.IsCompletedMigration)
                {
                    await TeamCompleteMigrationAsync(id, token);
                }
                
                // The team is re-read rather than built from the 202 response, which carries no
                // team body; expanding PrimaryChannel returns its default channel with it.
                return await _graphProvider.GraphClient.Teams[id].Request()
                    .Expand(x => x.PrimaryChannel).GetAsync(token ?? CancellationToken.None);
            }

            // Reached only when the Location value has no second "/" segment, so no team id could
            // be read.
            return null;
        }

        /// <summary>
        /// Ends migration mode for the whole team through Graph's completeMigration action;
        /// Request(null) passes no extra options.
        /// </summary>
        public async Task TeamCompleteMigrationAsync(string idTeam, CancellationToken? token)
        {
            await _graphProvider.GraphClient.Teams[idTeam].CompleteMigration().Request(null)
                .PostAsync(token ?? CancellationToken.None);
        }

        /// <summary>
        /// Ends migration mode for one channel of the team; MigrationChannelAsync calls this
        /// directly after creating a channel when IsCompletedMigration is set.
        /// </summary>
        public async Task ChannelCompleteMigrationAsync(string idTeam, string idChannel, CancellationToken? token)
        {
            await _graphProvider.GraphClient.Teams[idTeam].Channels[idChannel].CompleteMigration().Request(null)
                .PostAsync(token ?? CancellationToken.None);
        }

        /// <summary>
        /// Creates a team from the standard template in one request, naming its owner and setting
        /// member, messaging and fun settings in the same body.
        /// </summary>
        public async Task<Team> CreateTeamAsync(TeamCreationInformation teamCreationInformation,
            CancellationToken? token = null)
        {
            var team = new Team
            {
                DisplayName = teamCreationInformation.DisplayName,
                Description = teamCreationInformation.Description,
                Members = new TeamMembersCollectionPage
                {
                    new AadUserConversationMember
                    {
                        Roles = new List<string> { "owner" },
                        AdditionalData = new Dictionary<string, object>
                        {
                            {
                                "user@odata.bind",
                                $"https://graph.microsoft.com/v1.0/users('{teamCreationInformation.IdOwner}')"
                            }
                        }
                    }
                },
                AdditionalData = new Dictionary<string, object>
                {
                    { "template@odata.bind", $"https://graph.microsoft.com/v1.0/teamsTemplates('standard')" }
                },
                MemberSettings = new TeamMemberSettings
                {
                    AllowCreatePrivateChannels = true,
                    AllowCreateUpdateChannels = true,
                    ODataType = null
                },
                MessagingSettings = new TeamMessagingSettings
                {
                    AllowUserEditMessages = true,
                    AllowUserDeleteMessages = true,
                    ODataType = null
                },
                FunSettings = new TeamFunSettings
                {
                    AllowGiphy = true,
                    GiphyContentRating = GiphyRatingType.Strict,
                    ODataType = null
                },
                ODataType = null
            };

            // This overload posts through the beta client, and WithMaxRetry lets the SDK's retry
            // handling keep retrying for up to two minutes.
            var graphServiceTeamsCollectionRequest = _graphProvider.BetaGraphClient.Teams.Request().WithMaxRetry(TimeSpan.FromMinutes(2));

            var createdTeam = await graphServiceTeamsCollectionRequest.AddAsync(team, token ?? CancellationToken.None);

            return createdTeam;
        }

        /// <summary>
        /// Team-enables a new group in three steps: create a Unified group, add the owner, then PUT
        /// a team onto the group, with a fixed 30-second pause before each of the last two steps.
        /// </summary>
        public async Task<Team> CreateTeamAsync(TeamGroupCreationInformation teamGroupCreationInformation,
            CancellationToken? token)
        {
            // Mail-enabled, not security-enabled and of type "Unified" describes a Microsoft 365
            // group, the kind a team can be attached to.
            var group = await _graphProvider.GraphClient.Groups.Request().AddAsync(new Group
            {
                Description = teamGroupCreationInformation.Description,
                DisplayName = teamGroupCreationInformation.DisplayName,
                MailNickname = teamGroupCreationInformation.MainNickname,
                MailEnabled = true,
                SecurityEnabled = false,
                GroupTypes = new string[] { "Unified" }
            }, token ?? CancellationToken.None);

            // Together with the second pause, this makes the method take at least a minute; the
            // delay is not given the cancellation token.
            await Task.Delay(30000);

            // Adds the owner as a directory object reference, identified only by IdOwner.
            await _graphProvider.GraphClient.Groups[group.Id].Owners.References.Request().AddAsync(new DirectoryObject
            {
                Id = teamGroupCreationInformation.IdOwner
            }, token ?? CancellationToken.None);
            
            await Task.Delay(30000);
            
            // PUT on the group's team creates a team for the existing group with the given
            // settings and returns the created team.
            return await _graphProvider.GraphClient.Groups[group.Id].Team.Request().PutAsync(new Team
            {
                MemberSettings = new TeamMemberSettings
                {
                    AllowCreatePrivateChannels = true,
                    AllowCreateUpdateChannels = true,
                    ODataType = null
                },
                MessagingSettings = new TeamMessagingSettings
                {
                    AllowUserEditMessages = true,
                    AllowUserDeleteMessages = true,
                    ODataType = null
                },
                FunSettings = new TeamFunSettings
                {
                    AllowGiphy = true,
                    GiphyContentRating = GiphyRatingType.Strict,
                    ODataType = null
                },
                ODataType = null
            }, token ?? CancellationToken.None);
        }

        /// <summary>
        /// Sends a partial update: each settings block is set only when at least one of its values
        /// was supplied, and within a block only the supplied values are assigned.
        /// </summary>
        public async Task<Team> UpdateTeamAsync(TeamUpdateInformation teamUpdateInformation,
            CancellationToken? token = null)
        {
            // Starts as an empty Team, so blocks that stay null carry no values into the update.
            var response = new Team();
            if (teamUpdateInformation.AllowCreateUpdateChannels.HasValue)
            {
                response.MemberSettings = new TeamMemberSettings
                {
                    AllowCreateUpdateChannels = teamUpdateInformation.AllowCreateUpdateChannels
                };
            }

            // For example, AllowUserEditMessages = false with AllowUserDeleteMessages = null
            // creates MessagingSettings with only AllowUserEditMessages set.
            if (teamUpdateInformation.AllowUserEditMessages.HasValue ||
                teamUpdateInformation.AllowUserDeleteMessages.HasValue)
            {
                response.MessagingSettings = new TeamMessagingSettings();

                if (teamUpdateInformation.AllowUserEditMessages.HasValue)
                {
                    response.MessagingSettings.AllowUserEditMessages = teamUpdateInformation.AllowUserEditMessages;
                }

                if (teamUpdateInformation.AllowUserDeleteMessages.HasValue)
                {
                    response.MessagingSettings.AllowUserDeleteMessages = teamUpdateInformation.AllowUserDeleteMessages;
                }
            }

            // With AllowGiphy = true and GiphyRating unset, FunSettings carries only AllowGiphy
            // and GiphyContentRating stays null.
            if (teamUpdateInformation.AllowGiphy.HasValue || teamUpdateInformation.GiphyRating.HasValue)
            {
                response.FunSettings = new TeamFunSettings();

                if (teamUpdateInformation.AllowGiphy.HasValue)
                {
                    response.FunSettings.AllowGiphy = teamUpdateInformation.AllowGiphy;
                }

                if (teamUpdateInformation.GiphyRating.HasValue)
                {
                    response.FunSettings.GiphyContentRating = teamUpdateInformation.GiphyRating;
                }
            }

            var graphServiceTeamsCollectionRequest =
                _graphProvider.GraphClient.Teams[teamUpdateInformation.IdTeam].Request();

            // The sparse Team is sent as an update to the team identified by IdTeam.
            var updatedTeam = await graphServiceTeamsCollectionRequest.UpdateAsync(response, token ?? CancellationToken.None);
            return updatedTeam;
        }

        /// <summary>
        /// The delete targets the group whose id is idTeam, so the whole group behind the team is
        /// removed; failures are logged and reported as false instead of being thrown.
        /// </summary>
        public async Task<bool> DeleteTeamAsync(string idTeam, CancellationToken? token)
        {
            try
            {
                await _graphProvider.GraphClient.Groups[idTeam].Request().DeleteAsync(token ?? CancellationToken.None);

                return true;
            }
            catch (Exception exception)
            {
                _logger.ErrorWithSource(exception, "has thrown an exception", nameof(TeamsProvider), nameof(DeleteTeamAsync));
                return false;
            }
        }

        /// <summary>
        /// Deletes one channel of the team; any exception is logged with the class and method name
        /// and turned into false.
        /// </summary>
        public async Task<bool> DeleteChannelAsync(string idChannel, string idTeam, CancellationToken? token)
        {
            try
            {
                await _graphProvider.GraphClient.Teams[idTeam].Channels[idChannel].Request()
                    .DeleteAsync(token ?? CancellationToken.None);

                return true;
            }
            catch (Exception exception)
            {
                _logger.ErrorWithSource(exception, "has thrown an exception", nameof(TeamsProvider), nameof(DeleteChannelAsync));
                return false;
            }
        }

        /// <summary>
        /// Creates an ordinary channel with the given name, description and membership type; unlike
        /// MigrationChannelAsync it sets no creation mode or timestamp.
        /// </summary>
        public async Task<Channel> CreateChannelAsync(ChannelCreationInformation channelCreationInformation,
            CancellationToken? token)
        {
            var channel = new Channel
            {
                DisplayName = channelCreationInformation.DisplayName,
                Description = channelCreationInformation.Description,
                MembershipType = channelCreationInformation.MembershipType
            };

            var graphServiceTeamsCollectionRequest =
                _graphProvider.GraphClient.Teams[channelCreationInformation.IdTeam].Channels.Request();

            var createdChannel =
                await graphServiceTeamsCollectionRequest.AddAsync(channel, token ?? CancellationToken.None);
            return createdChannel;
        }

        public async Task<ConversationMember> AddConversationMemberAsync(
            AddConversationMemberInformation addConversationMemberInformation, CancellationToken? token)
        {
            var graphServiceTeamsCollectionRequest =
                _graphProvider.GraphClient.Teams[addConversationMemberInformation.IdTeam].Members.Request();

            var member = new AadUserConversationMember
            {
                Roles = new string[] { addConversationMemberInformation.Role },
                AdditionalData = new Dictionary<string, object>
                {
                    {
                        "user@odata.bind",
                        $"https://graph.microsoft.com/v1.0/users('{addConversationMemberInformation.IdUser}')"
                    }
                }
            };
            var teamMember = await graphServiceTeamsCollectionRequest.AddAsync(member, token ?? CancellationToken.None);
            return teamMember;
        }

        /// <summary>
        /// Removes the membership record idMember from the team; errors become false after being
        /// logged.
        /// </summary>
        public async Task<bool> RemoveMemberFromTeamAsync(string idMember, string idTeam, CancellationToken? token)
        {
            try
            {
                await _graphProvider.GraphClient.Teams[idTeam].Members[idMember].Request().DeleteAsync(token ?? CancellationToken.None);

                return true;
            }
            catch (Exception exception)
            {
                _logger.ErrorWithSource(exception, "has thrown an exception", nameof(TeamsProvider), nameof(RemoveMemberFromTeamAsync));
                return false;
            }
        }

        /// <summary>
        /// Streams every team in the tenant by paging through all groups, keeping those that are
        /// provisioned as teams, and reading each team with its own request.
        /// </summary>
        public async IAsyncEnumerable<Team> GetAllTeamsAsync(CancellationToken? token)
        {
            // A group counts as a team when its resourceProvisioningOptions array has any values;
            // the value is read from AdditionalData and cast to a Newtonsoft JArray.
            static bool CheckDefine(Entity group)
            {
                var provisioningOptions = (Newtonsoft.Json.Linq.JArray)group.AdditionalData["resourceProvisioningOptions"];
                return provisioningOptions is { HasValues: true };
            }

            // One Graph request per matching group, awaited before the next group is looked at, so
            // teams arrive one at a time in group order.
            async Task<Team> MapTeamAsync(string id)
            {
                return await _graphProvider.GraphClient.Teams[id].Request().GetAsync(token ?? CancellationToken.None);
            }

            // Only id and resourceProvisioningOptions are selected, since that is all the filter
            // and the team lookup need.
            var page = await _graphProvider.GraphClient.Groups.Request().Select("id,resourceProvisioningOptions")
                .GetAsync(token ?? CancellationToken.None);

            foreach (var group in page.CurrentPage)
            {
                if (CheckDefine(group))
                {
                    yield return await MapTeamAsync(group.Id);
                }
            }

            while (page.NextPageRequest != null)
            {
                page = await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);

                foreach (var group in page.CurrentPage)
                {
                    if (CheckDefine(group))
                    {
                        yield return await MapTeamAsync(group.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the team with only its member, guest, messaging and fun settings selected, so
        /// other team properties come back unset.
        /// </summary>
        public async Task<Team> GetTeamAsync(string idTeam, CancellationToken? token = null)
        {
            var group = await _graphProvider.GraphClient.Teams[idTeam].Request().Select("MemberSettings,GuestSettings,MessagingSettings,FunSettings").GetAsync(token ?? CancellationToken.None);

            return group;
        }

        /// <summary>
        /// Streams all root messages of a channel page by page, in the order Graph returns them.
        /// </summary>
        public async IAsyncEnumerable<ChatMessage> GetAllChannelMessagesAsync(string idTeam, string idChannel, CancellationToken? token)
        {
            var page = await _graphProvider.GraphClient.Teams[idTeam].Channels[idChannel].Messages.Request()
                .GetAsync();

            foreach (var item in page.CurrentPage)
            {
                yield return item;
            }

            while (page.NextPageRequest != null)
            {
                page = await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);

                foreach (var item in page.CurrentPage)
                {
                    yield return item;
                }
            }
        }
        /// <summary>
        /// Reads a single message from a chat, not from a team channel.
        /// </summary>
        public async Task<ChatMessage> GetChatMessageAsync(string idChat, string idChatMessage, CancellationToken? token)
        {
            return await _graphProvider.GraphClient.Chats[idChat].Messages[idChatMessage].Request().GetAsync(token ?? CancellationToken.None);
        }

        /// <summary>
        /// Posts a channel message whose body holds only Content; ContentType is not set.
        /// </summary>
        public async Task<ChatMessage> SendChatMessageAsync(SendMessageInformation sendMessageInformation, CancellationToken? token = null)
        {
            var message = new ChatMessage
            {
                Body = new ItemBody
                {
                    Content = sendMessageInformation.Content
                }
            };

            var response = await _graphProvider.GraphClient.Teams[sendMessageInformation.IdTeam].Channels[sendMessageInformation.IdChannel].Messages.Request()
                .AddAsync(message, token ?? CancellationToken.None);

            return response;
        }



        /// <summary>
        /// Streams the tabs of a chat with each tab's teamsApp expanded, following NextPageRequest
        /// the same way as the other list methods.
        /// </summary>
        public async IAsyncEnumerable<TeamsTab> GetTeamsTabsAsync(string idChat, CancellationToken? token = null)
        {
            var page = await _graphProvider.GraphClient.Chats[idChat].Tabs.Request().Expand("teamsApp")
                .GetAsync(token ?? CancellationToken.None);

            foreach (var item in page.CurrentPage)
            {
                yield return item;
            }

            while (page.NextPageRequest != null)
            {
                page = await page.NextPageRequest.GetAsync(token ?? CancellationToken.None);

                foreach (var item in page.CurrentPage)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Adds a tab to a channel, copying the configuration URLs and entity id from
        /// creationInformation and binding the tab to HtmlTeamsAppUrl.
        /// </summary>
        public async Task<TeamsTab> AddTeamsTabAsync(TeamsTabCreationInformation creationInformation,
            CancellationToken? token = null)
        {
            var response = await _graphProvider.GraphClient.Teams[creationInformation.IdTeam].Channels[creationInformation.IdChannel].Tabs.Request()
                .AddAsync(new TeamsTab
                {
                    DisplayName = creationInformation.DisplayName,
                    Configuration = new TeamsTabConfiguration
                    {
                        EntityId = creationInformation.EntityId,
                        ContentUrl = creationInformation.ContentUrl,
                        WebsiteUrl = creationInformation.WebsiteUrl,
                        RemoveUrl = creationInformation.RemoveUrl
                    },
                    AdditionalData = new Dictionary<string, object>
                    {
                        { "teamsApp@odata.bind", $"{HtmlTeamsAppUrl}" }
                    }
                });

            return response;
        }

        /// <summary>
        /// Deletes one tab of a channel; any exception is logged and reported as false.
        /// </summary>
        public async Task<bool> DeleteTeamsTabAsync(TeamsTabDeleteInformation deleteInformation,
            CancellationToken? token = null)
        {
            try
            {
                await _graphProvider.GraphClient.Teams[deleteInformation.IdTeam].Channels[deleteInformation.IdChannel].Tabs[deleteInformation.IdTab].Request().DeleteAsync();

                return true;
            }
            catch (Exception exception)
            {
                _logger.ErrorWithSource(exception, "has thrown an exception", nameof(TeamsProvider), nameof(DeleteTeamsTabAsync));
                return false;
            }
        }
        /// <summary>
        /// Serializes the object with the Graph client's serializer, so property names match what
        /// the SDK itself would send, and labels the content with mediaType.
        /// </summary>
        private StringContent CreateStringContent(object serializedObject, string mediaType = JsonContentType)
        {
            return new StringContent(_graphProvider.GraphClient.HttpProvider.Serializer.SerializeObject(serializedObject))
            {
                Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType) }
            };
        }


        /// <summary>
        /// Reads the team id from a Location value; an input without a second "/" segment throws
        /// inside the try and gives false, while a null input gives true with id set to "".
        /// </summary>
        private static bool TryParseId(string input, out string id)
        {
            id = string.Empty;
            try
            {
                id = input?.Split("/")[1].Replace("teams('", "").Replace("')", "") ?? "";
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nothing is held that needs releasing, so this returns an already completed ValueTask.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return new ValueTask();
        }

        
        /// <summary>
        /// Delegate type for building an ITeamsProvider from a logger and a Graph provider; it has
        /// no ErrorHandler parameter.
        /// </summary>
        public delegate ITeamsProvider Factory(ILogger logger, IMSGraphProvider graphProvider);
    }
}
