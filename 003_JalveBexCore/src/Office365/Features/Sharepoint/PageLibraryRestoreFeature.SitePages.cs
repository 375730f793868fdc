using System.Text;
using JalveBex.Core.Office365.DTO.SharePoint;
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    /// <summary>
    /// The Site Pages library of the site the SharePoint context is on: its pages' ids, and writing a page.
    /// </summary>
    public sealed partial class PageLibraryRestoreFeature
    {
        private const string UniqueIdField = "UniqueId";

        /// <summary>
        /// The unique ids of the pages in the Site Pages library, compared without regard to case.
        /// </summary>
        private async Task<ICollection<string>> GetCloudPageIdsAsync()
        {
            var items = await GetSitePagesItemsAsync();
            return new HashSet<string>(items.Select(item => item[UniqueIdField]?.ToString()).Where(id => id != null),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A page of the same unique id is left as it is unless overwrite is set; then its title and
        /// content are written again. A missing page is made as a file of the library, named as the
        /// backed-up page was. Null when nothing was written; else the page's item with its file's
        /// UniqueId loaded.
        /// </summary>
        private async Task<ListItem> CreateOrUpdateSitePageAsync(SitePage sitePage, bool overwrite)
        {
            var context = _sharePointContext.ClientContext;
            var item = (await GetSitePagesItemsAsync()).FirstOrDefault(page =>
                string.Equals(page[UniqueIdField]?.ToString(), sitePage.ExternalSourceId, StringComparison.OrdinalIgnoreCase));

            if (item != null && !overwrite)
            {
                return null;
            }

            var isWikiPage = sitePage.PageLayoutType == PageType.WikiPage;
            var content = (isWikiPage ? sitePage.WikiField : sitePage.CanvasContent1) ?? string.Empty;
            if (item == null)
            {
                var file = SitePagesLibrary(context).RootFolder.Files.Add(new FileCreationInformation
                {
                    Url = sitePage.Url?.Split('/').LastOrDefault() ?? $"{sitePage.Title}.aspx",
                    Content = Encoding.UTF8.GetBytes(content),
                    Overwrite = overwrite
                });
                item = file.ListItemAllFields;
            }

            if (isWikiPage)
            {
                item[WikiPageFieldNames.WikiField] = content;
            }
            else
            {
                item["PageLayoutType"] = sitePage.PageLayoutType;
                item["CanvasContent1"] = content;
                item["ClientSideApplicationId"] = sitePage.ClientSideApplicationId;
            }

            item["Title"] = sitePage.Title;
            item["BannerImageUrl"] = sitePage.BannerImageUrl;
            item.Update();
            context.Load(item, i => i.File.UniqueId);
            await context.ExecuteQueryAsync();

            return item;
        }

        private async Task<ListItemCollection> GetSitePagesItemsAsync()
        {
            var context = _sharePointContext.ClientContext;
            var items = SitePagesLibrary(context).GetItems(CamlQuery.CreateAllItemsQuery());
            context.Load(items);
            await context.ExecuteQueryAsync();

            return items;
        }

        private static List SitePagesLibrary(ClientContext context) => context.Web.GetList($"{context.Url}/{PagesLibraryFolder}");
    }
}
