/*
 * Combines generic task details, service config and additional properties with Office 365 data: a
 * feature container GUID, optional properties and Graph configuration.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Selridor.TaskDetails;
using JalveBex.Core.Office365.DTO;
using System.Collections.Generic;

namespace JalveBex.Core.Office365.TaskDetails;

public interface IOffice365TaskDetails : ITaskDetails, IServiceConfig, IAdditionalProperties
{
  string FeatureContainerGuid { get; }

  [System.Obsolete]
  TaskOptionsDTO Options { get; }

  IReadOnlyDictionary<string, string> OptionalProperties { get; }

  MSGraphConfig GraphConfig { get; }

  /// <summary>
  /// Redeclared with new, so a call made through ITaskDetails binds to that interface's member
  /// instead.
  /// </summary>
  new void SetTaskState(TaskStateType type);
}
