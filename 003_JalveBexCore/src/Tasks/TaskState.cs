/*
 * Task state shared by reference between a task and its copies; summary and error list start
 * empty.
 */
using JalveBex.Core.Cloud.Models;
using JalveBex.Core.Infrastructure.Reports;

namespace JalveBex.Core.Tasks;

public class TaskState
{
    public TaskStateType StateType { get; set; }
    public TaskStage? Stage { get; set; }
    public ISummary TaskSummary { get; set; } = new TaskSummary();
    public List<ErrorCodeCount> ErrorCodes { get; set; } = new List<ErrorCodeCount>();
}
