using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.SharePoint;

public class TenantDetails
{
    public required string TenantName { get; set; }
    public required string TenantId { get; set; }

    /// <summary>
    ///     Gets the root site URL of the tenant.
    /// </summary>
    public required string Url { get; set; }

    public required string DisplayName { get; set; }

    /// <summary>
    ///     Gets the SharePoint admin URL of the tenant.
    /// </summary>
    public required string UrlForAdmin { get; set; }

    /// <summary>
    ///     Gets the root site URL of the tenant without its scheme.
    /// </summary>
    public required string Domain { get; set; }

    /// <summary>
    /// Reads the organization and the root site through Graph; a null token falls back to
    /// CancellationToken.None.
    /// </summary>
    public static async Task<TenantDetails> CreateAsync(GraphServiceClient client, MSGraphConfig config,
        CancellationToken? token)
    {
        var organization = await client.Organization.Request()
            .GetAsync(token ?? CancellationToken.None);
        // An empty organization result is treated as a missing tenant rather than an empty name.
        if (organization.Count == 0) throw new ArgumentException("Tenant does not exist.");
        // Only the first organization entry is used.
        var organizationData = organization.First();

        var root = await client.Sites.Root.Request().GetAsync(token ?? CancellationToken.None);
        var tenantName = root.WebUrl.Replace("https://", "")
            .Replace(".sharepoint.com", "");

        return new TenantDetails
        {
            TenantId = config.TenantId,
            TenantName = tenantName,
            DisplayName = organizationData.DisplayName,
            Url = root.WebUrl,
            Domain = root.WebUrl.Replace("https://", "")
                .Replace("http://", ""),
            UrlForAdmin = "https://" + tenantName + "-admin.sharepoint.com"
        };
    }
}
