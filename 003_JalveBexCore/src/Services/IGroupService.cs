using JalveBex.Core.Selridor.DTO.Request.Groups;
using JalveBex.Core.Office365.DTO.SelridorRest;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
/// <summary>
/// Registers groups and reads their metadata.
/// </summary>
public interface IGroupService
{
  /// <summary>
  /// Adds the group asynchronous.
  /// </summary>
  /// <param name="request">The request.</param>
  /// <param name="cancellationToken">The cancellation token.</param>
  /// <returns></returns>
  Task<bool> AddGroupAsync(GroupRequest request, CancellationToken cancellationToken = default);

  /// <summary>
  /// The cancellation token is nullable here and optional.
  /// </summary>
  Task<GroupMetadata> GetGroupMetadataAsync(string id, CancellationToken? cancellationToken = null);
}
