/*
 * Kinds of agent task; USER is zero and so the default.
 */
namespace JalveBex.Core.Selridor.Enum;

public enum TaskType
{
  USER,
  SYNCHRONIZATION,
  IMPORT,
  SITE,
  GROUP,
  VERIFICATION,
  DELETE,
  RETENTION,
  DOWNLOAD,
  DATA_VERIFICATION,
  TEAMS,
}
