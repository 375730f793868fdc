/*
 * Holds one asset file's name, server-relative URL, byte content and a separately stored length
 * that is not derived from Content.
 */
namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class AssetFile
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }
        public string ServerRelativeUrl { get; set; }
        public long Length { get; set; }
    }
}
