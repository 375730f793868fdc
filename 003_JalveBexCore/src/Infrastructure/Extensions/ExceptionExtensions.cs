using JalveBex.Core.Office365.Infrastructure.Handlers;

namespace JalveBex.Core.Infrastructure.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// Whether the exception ends the task rather than one item of it, as the task state handler decides.
    /// </summary>
    public static bool ShouldInterruptTask(this Exception exception) => TaskStateHandler.ShouldInterruptTask(exception);
}
