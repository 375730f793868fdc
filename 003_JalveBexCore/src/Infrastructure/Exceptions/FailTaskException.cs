/*
 * Abstract base for errors that end a task; TaskProgressSender catches it to record the error,
 * mark the task Failed and cancel the task's token source.
 */
namespace JalveBex.Core.Infrastructure.Exceptions;

/// <summary>
/// Маркер-тип исключений, которые не позволяют продолжить выполнения задачи.
/// </summary>
public abstract class FailTaskException : Exception
{
    protected FailTaskException()
    {
    }

    protected FailTaskException(string message) : base(message)
    {
    }

    protected FailTaskException(Exception innerException) : base(null, innerException)
    {
    }

    protected FailTaskException(string? message, Exception innerException) : base(message, innerException)
    {
    }
}
