/*
 * Two task stages: ONEDRIVE_COLLECTING is 0 and ONEDRIVE_PROCESSING is 1.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum TaskStage
    {
        ONEDRIVE_COLLECTING,
        ONEDRIVE_PROCESSING
    }
}
