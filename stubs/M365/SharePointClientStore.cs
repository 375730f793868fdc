// Stand-in for Microsoft 365 (SharePoint client endpoint adapter) for running and testing the agent here; not the real service.
// The tenant's sites, users and groups as SharePointClientEndpoints.IStore: each site is a site collection with one web
// (on {tenant}.sharepoint.com); a group's site has the property bag entries GroupType (the group's visibility) and
// GroupAlias (its mail nickname); EnsureUser finds a tenant user by UPN or mail and gives it an id in the web's user list.
namespace M365.Store;

public sealed class SharePointClientStore(TenantStore store) : SharePointClientEndpoints.IStore
{
    // SharePoint's own principals take the first ids of a web's user list.
    private const int FirstUserId = 7;

    // Web URL -> the ids of the tenant users made users of that web, in the order they were added.
    private readonly Dictionary<string, List<string>> _webUsers = new(StringComparer.OrdinalIgnoreCase);

    public SharePointClientEndpoints.WebInfo FindWeb(string webUrl)
    {
        lock (store.Gate)
        {
            var site = SiteAt(webUrl);
            if (site == null)
            {
                return null;
            }

            var web = new SharePointClientEndpoints.WebInfo { Title = site.DisplayName, Url = site.WebUrl, WebTemplate = site.Template };
            if (site.GroupId != null && store.FindGroup(site.GroupId) is { } group)
            {
                web.AllProperties["GroupType"] = group.Visibility;
                web.AllProperties["GroupAlias"] = group.MailNickname;
            }

            return web;
        }
    }

    public SharePointClientEndpoints.SiteInfo FindSite(string webUrl)
    {
        lock (store.Gate)
        {
            var site = SiteAt(webUrl);
            return site == null ? null : new SharePointClientEndpoints.SiteInfo { Id = site.SiteCollectionId, Url = site.WebUrl };
        }
    }

    public SharePointClientEndpoints.UserInfo EnsureUser(string webUrl, string logonName)
    {
        lock (store.Gate)
        {
            var site = SiteAt(webUrl);
            var user = store.FindUser(logonName);
            if (site == null || user == null)
            {
                return null;
            }

            if (!_webUsers.TryGetValue(site.WebUrl, out var users))
            {
                _webUsers[site.WebUrl] = users = new List<string>();
            }

            if (!users.Contains(user.Id))
            {
                users.Add(user.Id);
            }

            return new SharePointClientEndpoints.UserInfo
            {
                Id = FirstUserId + users.IndexOf(user.Id),
                Title = user.DisplayName,
                Email = user.Mail ?? string.Empty,
                UserPrincipalName = user.UserPrincipalName,
                IsSiteAdmin = site.GroupId != null && store.FindGroup(site.GroupId)?.OwnerIds.Contains(user.Id) == true,
            };
        }
    }

    /// <summary>The site whose web is at this URL (host and path; the port is ignored).</summary>
    private SiteEntry SiteAt(string webUrl)
    {
        if (!Uri.TryCreate(webUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
        return store.Sites.FirstOrDefault(s => string.Equals(s.HostName, uri.Host, StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(s.ServerRelativeUrl.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase));
    }
}
