/*
 * SharePoint column names as constants; Custom Columns contains a space.
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

internal static class ColumnNameList
{
  public const string Attachments = "Attachments";
  public const string CustomColumns = "Custom Columns";
  public const string Title = "Title";
}
