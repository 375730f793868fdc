/*
 * Registers teams with Selridor, fetches team metadata, and sets message previews for a team
 * identified by an external source id.
 */
using JalveBex.Core.Selridor.DTO.Request.Teams;
using JalveBex.Core.Office365.DTO.SelridorRest.Teams;
using JalveBex.Core.Office365.DTO.Teams;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
public interface ITeamService
{
  Task<bool> AddTeamAsync(TeamsRequest request, CancellationToken cancellationToken = default);

  Task<TeamMetadata> GetTeamMetadataAsync(string teamId, CancellationToken? cancellationToken = null);

  /// <summary>
  /// Takes a collection of messages and a nullable token that defaults to null.
  /// </summary>
  Task<bool> SetMessagePreviewAsync(string externalSourceId, ICollection<TeamsMessage> messages, CancellationToken? token = null);
}
