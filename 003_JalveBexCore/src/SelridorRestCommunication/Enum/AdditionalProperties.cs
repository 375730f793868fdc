/*
 * Three named additional-property keys, all written in upper snake case.
 */
namespace JalveBex.Core.SelridorRestCommunication.Enum
{
    public enum AdditionalProperties
    {
        STAGING_PATH,
        STORAGE_CONFIGS,
        BACKUP_DELETED_ITEMS_FOLDER
    }
}
