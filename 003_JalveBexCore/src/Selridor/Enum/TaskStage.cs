/*
 * OneDrive task stages: collecting is 0, processing is 1.
 */
namespace JalveBex.Core.Selridor.Enum;

public enum TaskStage
{
  ONEDRIVE_COLLECTING = 0,
  ONEDRIVE_PROCESSING = 1,
}
