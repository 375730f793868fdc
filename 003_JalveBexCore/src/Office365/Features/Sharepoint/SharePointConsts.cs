/*
 * Fixed identifier strings for the document, page and list libraries and for site scripts.
 */
namespace JalveBex.Core.Office365.Features.Sharepoint;

public static class SharePointConsts
{
    /// <summary>
    /// Used verbatim; compare them as stored and do not reformat them.
    /// </summary>
    public const string DocumentLibraryGuid = "0FEztNBde0Wcmix4iPTUvQ";
    public const string PageLibraryGuid = "33ZlZYnACUi5YmbqUarclw";
    public const string ListLibraryGuid = "XM1XgH4OtEiTyVLHiYlGhw";
    public const string SiteScriptGuid = "KXM4Ob1Xg5825aVLHd0FEz";
}
