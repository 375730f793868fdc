/*
 * Token states from queued to completed, completed with errors, or failed.
 */
namespace JalveBex.Core.Office365.Enums;

public enum TokenState
{
  NOT_DEFINED,
  QUEUED,
  COMPLETED,
  COMPLETED_WITH_ERRORS,
  FAILED
}
