/*
 * Read-only view of a staged SharePoint object, holding its ids, backup flag and size, that can be
 * turned into a store object.
 */
namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public interface IStageObject
    {
        string ExternalSourceId { get; }
        bool BackedUp { get; }
        string TempGuid { get; }
        string Guid { get; }
        string VersionGuid { get; }
        long Size { get; }

        IStoreObject ToStoreObject();
    }
}
