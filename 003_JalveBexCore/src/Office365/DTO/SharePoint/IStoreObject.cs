/*
 * Stored SharePoint object whose backup flag, ids, new-file flag and size can be set; TempGuid is
 * read-only.
 */
namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public interface IStoreObject
    {
        bool BackedUp { get; set; }
        string TempGuid { get; }
        string? Guid { get; set; }
        string? VersionGuid { get; set; }
        bool IsNewFile { get; set; }
        long Size { get; set; }
    }
}
