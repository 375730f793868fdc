/*
 * Four protected entity kinds, used in delete and download task details.
 */
namespace JalveBex.Core.Services.Enum;

public enum ProtectedEntityTypeEnum
{
  TALLATIXUSER,
  SITE,
  TEAMS,
  GROUP
}
