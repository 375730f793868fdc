/*
 * Groups five public string constants named for SharePoint libraries and a site script.
 */
namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public class SharePointHelper
    {

        /// <summary>
        /// Because these are const, callers compile the values in, so a changed value only takes
        /// effect in assemblies that are rebuilt.
        /// </summary>
        public const string DocumentLibraryGuid = "0FEztNBde0Wcmix4iPTUvQ";
        public const string PageLibraryGuid = "33ZlZYnACUi5YmbqUarclw";
        public const string ListLibraryGuid = "XM1XgH4OtEiTyVLHiYlGhw";
        public const string SiteLibraryGuid = "K58256c4Ob042aVLHd8a1d";
        public const string SiteScriptGuid = "KXM4Ob1Xg5825aVLHd0FEz";

    }
}
