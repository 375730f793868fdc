using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Tasks;

public class DataVerificationCloudTask : CloudTask, IDataVerificationCloudTask
{
    /// <summary>
    /// Throws when the entity type is absent; ProtectedEntityGuid is the guid of the settings' user,
    /// site, teams or group that the entity type names, null when that one is missing.
    /// </summary>
    public DataVerificationCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration) {
        if(taskDto.Settings?.ProtectedEntityType == null) {
            throw new InvalidOperationException("Missing ProtectedEntityType");
        }
        ProtectedEntityType = taskDto.Settings.ProtectedEntityType.GetValueOrDefault();
        ProtectedEntityGuid = ProtectedEntityType switch {
            ProtectedEntityType.User => taskDto.Settings.User?.Guid,
            ProtectedEntityType.Site => taskDto.Settings.Site?.Guid,
            ProtectedEntityType.Teams => taskDto.Settings.Teams?.Guid,
            ProtectedEntityType.Group => taskDto.Settings.Group?.Guid,
            _ => null
        };
    }

    public ProtectedEntityType ProtectedEntityType { get; }
    public string ProtectedEntityGuid { get; }
}
