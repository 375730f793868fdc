/*
 * Describes a delete task by the protected entity's enum type and GUID, on top of the shared task
 * contracts.
 */
using JalveBex.Core.Services.Enum;
using System;

namespace JalveBex.Core.Selridor.TaskDetails;

public interface IDeleteTaskDetails :
    ITaskDetails, IOrganization, IServiceFeatureConfig, IDisposable, IAdditionalProperties
{
  ProtectedEntityTypeEnum ProtectedEntityType { get; }
  string ProtectedEntityGuid { get; }
}
