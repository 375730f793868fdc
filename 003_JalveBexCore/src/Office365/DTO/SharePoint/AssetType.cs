/*
 * Tells SharePoint assets that are files apart from folders.
 */
namespace JalveBex.Core.Office365.DTO.SharePoint;
public enum AssetType
{
  File,
  Folder,
}
