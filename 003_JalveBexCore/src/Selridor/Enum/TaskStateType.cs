/*
 * Task lifecycle states; QUEUED is zero and so the default.
 */
namespace JalveBex.Core.Selridor.Enum;

public enum TaskStateType
{
  QUEUED,
  RUNNING,
  COMPLETED,
  FAILED,
  CANCELLED,
  THROTTLED,
}
