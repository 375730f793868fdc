/*
 * Task-ending error with a fixed message and no inner exception.
 */
namespace JalveBex.Core.Infrastructure.Exceptions;

internal class UnexpectedServerErrorException()
    : FailTaskException("Server encountered unexpected error");
