/*
 * Pairs an error code with a count, as kept in TaskState's ErrorCodes.
 */
using JalveBex.Core.Infrastructure.Enums;

namespace JalveBex.Core.Tasks;

public class ErrorCodeCount
{
    public ErrorCode Code { get; set; }
    public int Count { get; set; }
}
