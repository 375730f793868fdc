using JalveBex.Core.Cloud.Models;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Tasks;

public class DataVerificationCloudTask : CloudTask, IDataVerificationCloudTask
{
    /// <summary>
    /// Throws when the entity type is absent; ProtectedEntityGuid is never assigned here, so it
    /// stays null.
    /// </summary>
    public DataVerificationCloudTask(TaskDTO taskDto, Configuration configuration) :
        base(taskDto, configuration) {
        if(taskDto.Settings?.ProtectedEntityType == null) {
            throw new InvalidOperationException("Missing ProtectedEntityType");
        }
        ProtectedEntityType = taskDto.Settings.ProtectedEntityType.GetValueOrDefault();
    }

    public ProtectedEntityType ProtectedEntityType { get; }
    public string ProtectedEntityGuid { get; }
}
