/*
 * Four OneDrive restore modes; None is zero and so the default.
 */
namespace JalveBex.Core.Office365.Enums;
public enum OneDriveRestorType
{
  None, CreateNew, Update, RestoreWithDate
}
