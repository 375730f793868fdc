/*
 * Drive item kind: File (0) or Folder (1).
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

internal enum DriveItemType
{
    File,
    Folder
}
