/*
 * Download task details: which items to include in the restore, a point in time as a long, and the
 * protected entity's enum type and GUID.
 */
using JalveBex.Core.Services.Enum;
using System;
using System.Collections.Generic;

namespace JalveBex.Core.Selridor.TaskDetails;

public interface IDownloadTaskDetails :
    ITaskDetails, IOrganization, IServiceFeatureConfig, IDisposable, IAdditionalProperties
{
  List<string> IncludeInRestore { get; }
  long PointInTime { get; }
  ProtectedEntityTypeEnum ProtectedEntityType { get; }
  string ProtectedEntityGuid { get; }
}
