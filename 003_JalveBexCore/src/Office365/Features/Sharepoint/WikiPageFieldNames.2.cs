/*
 * Holds a single field-name constant whose string matches its member name, WikiField.
 */
namespace JalveBex.Core.Office365.Features.SharePoint
{
    internal static class WikiPageFieldNames
    {
        public const string WikiField = "WikiField";
    }
}
