/*
 * Upper-case keys for extra settings on staging, storage, deleted items and object time ranges.
 */
namespace JalveBex.Core.Selridor.Enum
{
    public enum AdditionalProperties
    {
        STAGING_PATH,
        STORAGE_CONFIGS,
        BACKUP_DELETED_ITEMS_FOLDER,
        OBJECTS_TIME_RANGE_START,
        OBJECTS_TIME_RANGE_END,
        STAGING_MIN_FREE_SPACE
    }
}
