using System.Collections.Concurrent;
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Tasks;

namespace JalveBex.Core.Office365.Infrastructure.Handlers;

/// <summary>
/// Keeps the last error of each object a task failed on. An object that later succeeds is cleared,
/// so the counts sent with the task state hold only objects that are still failed.
/// </summary>
public sealed class ErrorHandler
{
    public delegate ErrorHandler Factory();

    private readonly ConcurrentDictionary<string, Exception> _errors = new();

    public void SetError(string objectId, Exception exception)
    {
        _errors[objectId ?? string.Empty] = exception;
    }

    public void ClearError(string objectId)
    {
        _errors.TryRemove(objectId ?? string.Empty, out _);
    }

    /// <summary>
    /// Each error is turned into its code the same way a failed task is, then counted per code.
    /// </summary>
    public List<ErrorCodeCount> GetReturnCodeCounts()
    {
        return _errors.Values
            .Select(ToErrorCode)
            .GroupBy(code => code)
            .Select(group => new ErrorCodeCount { Code = group.Key, Count = group.Count() })
            .ToList();
    }

    private static ErrorCode ToErrorCode(Exception exception)
    {
        var state = new TaskState();
        TaskStateHandler.HandleError(exception, state);
        return state.ErrorCodes.First().Code;
    }
}
