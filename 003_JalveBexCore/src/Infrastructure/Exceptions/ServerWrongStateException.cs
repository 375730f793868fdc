/*
 * ServerException that copies code and response from an existing one and adds a TaskStateType
 * value.
 */
using JalveBex.Core.Cloud.Models;

namespace JalveBex.Core.Infrastructure.Exceptions;

public class ServerWrongStateException : ServerException
{
    public ServerWrongStateException(TaskStateType taskStateType, ServerException serverException)
        : base(serverException.Code, serverException.ServerResponse)
    {
        TaskStateType = taskStateType;
    }

    public TaskStateType TaskStateType { get; }
}
