/*
 * Core task contract: a GUID, type and state, a state setter, and a cancellation source whose
 * Cancel signals every token taken from it; disposable.
 */
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using System;
using System.Threading;

namespace JalveBex.Core.Selridor.TaskDetails;

public interface ITaskDetails : IOrganization, IServiceFeatureConfig, IDisposable
{
  string Guid { get; }

  TaskType TaskType { get; }

  TaskState State { get; }

  CancellationTokenSource CancellationSource { get; }

  void SetTaskState(TaskStateType type);
}
