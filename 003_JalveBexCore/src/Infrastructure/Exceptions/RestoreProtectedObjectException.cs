/*
 * Task-ending error with a fixed message, wrapping the underlying cause.
 */
namespace JalveBex.Core.Infrastructure.Exceptions;

public class RestoreProtectedObjectException(Exception innException)
    : FailTaskException("Can't get objects to restore from server", innException);
