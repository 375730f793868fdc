/*
 * Works with Microsoft Teams through Graph types. It creates, reads, updates and deletes teams and
 * channels, manages members and tabs, and lists teams and group conversations. A migration path
 * covers teams, channels and messages, and team and channel migration each have a matching
 * completion call. Every method takes an optional nullable cancellation token, and the provider is
 * released through async disposal.
 */
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.TeamsProviders;

public interface ITeamsProvider : IAsyncDisposable
{
  /// <summary>
  /// Overloaded by the TeamGroupCreationInformation version further down; the compiler picks
  /// between them by the argument's type.
  /// </summary>
  Task<Team> CreateTeamAsync(TeamCreationInformation teamCreationInformation, CancellationToken? token = default);

  Task<Channel> MigrationChannelAsync(ChannelMigrationInformation migrationInformation, CancellationToken? token = default);

  Task<Team> MigrationTeamAsync(TeamMigrationInformation migrationInformation, CancellationToken? token = default);

  Task TeamCompleteMigrationAsync(string idTeam, CancellationToken? token = default);

  /// <summary>
  /// Takes the team id first and the channel id second, while DeleteChannelAsync takes them in the
  /// opposite order, so a swap compiles silently.
  /// </summary>
  Task ChannelCompleteMigrationAsync(string idTeam, string idChannel, CancellationToken? token = default);

  Task<Message> MigrationMessageAsync(MessageMigrationInformation migrationInformation, CancellationToken? token = default);

  Task<Team> CreateTeamAsync(TeamGroupCreationInformation teamGroupCreationInformation, CancellationToken? token = default);

  Task<Team> UpdateTeamAsync(TeamUpdateInformation teamUpdateInformation, CancellationToken? token = default);

  Task<bool> DeleteTeamAsync(string idTeam, CancellationToken? token = default);

  Task<Team> GetTeamAsync(string idTeam, CancellationToken? token = default);

  Task<Team> GetTeamGroupAsync(string idGroup, CancellationToken? token = default);

  Task<Channel> CreateChannelAsync(ChannelCreationInformation channelCreationInformation, CancellationToken? token = default);

  Task<bool> DeleteChannelAsync(string idChannel, string idTeam, CancellationToken? token = default);

  IAsyncEnumerable<Team> GetAllTeamsAsync(CancellationToken? token = default);

  Task<bool> RemoveMemberFromTeamAsync(string idMember, string idTeam, CancellationToken? token = default);

  Task<ConversationMember> AddConversationMemberAsync(AddConversationMemberInformation addConversationMemberInformation, CancellationToken? token = default);

  Task<bool> DeleteTeamsTabAsync(TeamsTabDeleteInformation deleteInformation, CancellationToken? token = default);

  IAsyncEnumerable<Conversation> GetGroupConversationsAsync(string idGroup, CancellationToken? token = default);
}
