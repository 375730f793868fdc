/*
 * Agent-side calls to the Selridor task API: fetch the next task, push optional properties,
 * progress and state, and switch a task to a full backup.
 */
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Selridor.TaskDetails;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
public interface IAgentTasks
{
  /// <summary>
  /// Returns the task, a string list and an error code together in one tuple; agentGuid defaults to
  /// null.
  /// </summary>
  Task<(ITaskDetails, List<string>, SelridorErrorCodes)> GetNextTaskAsync(string agentGuid = null);

  Task<bool> SendOptionalPropertiesAsync(string taskGuid, Dictionary<string, string> optionalProperties, HttpMethod method);

  Task<RestResponseObject<ErrorResponse>> SendTaskProgressAsync(DiagnosticData data, bool isLast, CancellationToken token);

  Task<int> SendTaskStateAsync(string taskGuid, TaskState state, CancellationToken cancellationToken);

  Task ChangeTaskToFullBackupAsync(string guid);
}
