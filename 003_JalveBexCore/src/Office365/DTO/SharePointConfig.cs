/*
 * Graph configuration extended with the SharePoint tenant's URL and name.
 */
namespace JalveBex.Core.Office365.DTO
{
    public class SharePointConfig : MSGraphConfig
    {
        public string TenantUrl { get; set; }
        public string TenantName { get; set; }
    }
}
