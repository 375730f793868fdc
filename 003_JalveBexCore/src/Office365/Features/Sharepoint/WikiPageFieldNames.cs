namespace JalveBex.Core.Office365.Features.Sharepoint;

/// <summary>
/// Field name that holds wiki page content.
/// </summary>
internal static class WikiPageFieldNames
{
    public const string WikiField = "WikiField";
}
