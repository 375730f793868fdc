// Stand-in for Microsoft 365 (SharePoint client endpoint adapter) for running and testing the agent here; not the real service.
// The tenant's sites, users and groups as SharePointClientEndpoints.IStore: each site is a site collection with one web
// (on {tenant}.sharepoint.com); a group's site has the property bag entries GroupType (the group's visibility) and
// GroupAlias (its mail nickname); EnsureUser finds a tenant user by UPN or mail and gives it an id in the web's user list.
// The web's lists are the site's lists and libraries (a library's items are its files and folders) and its Site Pages
// library (its items are the site's pages); its quick launch links the home page, the libraries and the lists.
using System.Text.Json;
using System.Text.Json.Nodes;
using M365.Endpoints;
using Info = SharePointClientEndpoints;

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

            var web = new SharePointClientEndpoints.WebInfo
            {
                Title = site.DisplayName, Url = site.WebUrl, WebTemplate = site.Template.Split('#')[0], Id = site.WebId,
                Description = site.Description, ServerRelativeUrl = site.ServerRelativeUrl,
                WelcomePage = site.Pages.Count > 0 ? $"SitePages/{site.Pages[0].Name}" : null
            };
            if (site.GroupId != null && store.FindGroup(site.GroupId) is { } group)
            {
                web.AllProperties["GroupType"] = group.Visibility;
                web.AllProperties["GroupAlias"] = group.MailNickname;
            }

            var root = site.ServerRelativeUrl.TrimEnd('/');
            foreach (var list in site.Lists)
            {
                var drive = site.Drives.FirstOrDefault(d => d.Id == list.DriveId);
                web.Lists.Add(new Info.ListInfo
                {
                    Id = list.Id, Title = list.DisplayName, Description = list.Description,
                    BaseType = drive != null ? 1 : 0, BaseTemplate = TemplateType(list.Template),
                    LastItemModifiedDate = list.Items.Select(i => i.Modified).Append(list.Modified).Max(),
                    OnQuickLaunch = true,
                    ServerRelativeUrl = drive != null ? $"{root}/{list.Name}" : $"{root}/Lists/{list.Name}",
                    Items = drive != null ? LibraryItems(root, list, drive) : list.Items.Where(i => !i.Deleted).Select(i => ListItem(root, list, i)).ToList()
                });
            }

            web.Lists.Add(new Info.ListInfo
            {
                Id = Ids.Guid($"list:{site.Name}/SitePages"), Title = "Site Pages", BaseType = 1, BaseTemplate = 119,
                LastItemModifiedDate = site.Pages.Select(p => p.Modified).Append(site.Created).Max(),
                ServerRelativeUrl = $"{root}/SitePages",
                Items = site.Pages.Select((page, index) => PageItem(root, page, index + 1)).ToList()
            });

            web.QuickLaunch.Add(new Info.NodeInfo { Id = 1, Title = "Home", Url = $"{root}/" });
            foreach (var list in web.Lists.Where(l => l.BaseTemplate != 119))
            {
                web.QuickLaunch.Add(new Info.NodeInfo { Id = web.QuickLaunch.Count + 1, Title = list.Title, Url = list.ServerRelativeUrl });
            }

            return web;
        }
    }

    public SharePointClientEndpoints.SiteInfo FindSite(string webUrl)
    {
        lock (store.Gate)
        {
            var site = SiteAt(webUrl);
            if (site == null)
            {
                return null;
            }

            var owner = site.GroupId != null ? store.FindGroup(site.GroupId)?.OwnerIds.FirstOrDefault() : store.Users.FirstOrDefault()?.Id;
            return new SharePointClientEndpoints.SiteInfo
            {
                Id = site.SiteCollectionId, Url = site.WebUrl, ShareByEmailEnabled = true,
                Owner = owner == null ? null : EnsureUser(webUrl, store.FindUser(owner)?.UserPrincipalName ?? owner)
            };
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

    private static int TemplateType(string template) => template switch
    {
        "documentLibrary" => 101,
        "announcements" => 104,
        "contacts" => 105,
        "events" => 106,
        "tasks" => 107,
        _ => 100
    };

    private static Dictionary<string, object> Fields(JsonObject fields, int id, Guid uniqueId, DateTimeOffset created, DateTimeOffset modified)
    {
        var values = fields.ToDictionary(f => f.Key, f => f.Value?.GetValueKind() switch
        {
            JsonValueKind.String => (object)f.Value.GetValue<string>(),
            JsonValueKind.Number => f.Value.GetValue<double>() is var d && d == Math.Floor(d) ? (long)d : d,
            JsonValueKind.True or JsonValueKind.False => f.Value.GetValue<bool>(),
            null => null,
            _ => f.Value.ToJsonString()
        });
        values["ID"] = id;
        values["UniqueId"] = uniqueId.ToString();
        values["Created"] = GraphEndpoints.Date(created);
        values["Modified"] = GraphEndpoints.Date(modified);
        return values;
    }

    private static Info.ItemInfo ListItem(string root, ListEntry list, ListItemEntry item)
    {
        var values = Fields(item.Fields, item.Id, Ids.Guid($"{list.Id}/{item.Id}"), item.Created, item.Modified);
        values["Attachments"] = item.Attachments.Count > 0;
        return new Info.ItemInfo
        {
            Id = item.Id, DisplayName = values.GetValueOrDefault("Title")?.ToString(), FieldValues = values, VersionLabel = $"{item.Version}.0",
            Attachments = item.Attachments.Select(a => new Info.FileInfo
            {
                Name = a.Name, UniqueId = Ids.Guid($"{list.Id}/{item.Id}/{a.Name}"), TimeLastModified = a.Modified, Content = a.Content,
                ServerRelativeUrl = $"{root}/Lists/{list.Name}/Attachments/{item.Id}/{a.Name}"
            }).ToList()
        };
    }

    private static List<Info.ItemInfo> LibraryItems(string root, ListEntry list, DriveEntry drive) =>
        drive.Items.Values.Where(i => !i.Deleted && i.Id != drive.RootId).OrderBy(i => i.ListItemId).Select(i =>
        {
            var url = $"{root}/{list.Name}{GraphDriveEndpoints.PathOf(drive, i)}";
            var values = Fields(new JsonObject { ["FileLeafRef"] = i.Name, ["FileRef"] = url }, i.ListItemId, Ids.Guid(i.Id), i.Created, i.Modified);
            return new Info.ItemInfo
            {
                Id = i.ListItemId, DisplayName = i.Name, FieldValues = values, VersionLabel = $"{i.Version}.0",
                ContentTypeName = i.IsFolder ? "Folder" : "Document", ContentTypeId = i.IsFolder ? "0x0120" : "0x0101",
                File = i.IsFolder ? null : new Info.FileInfo { Name = i.Name, UniqueId = Ids.Guid(i.Id), ServerRelativeUrl = url, TimeLastModified = i.Modified, Content = i.Content }
            };
        }).ToList();

    private static Info.ItemInfo PageItem(string root, PageEntry page, int id)
    {
        var values = Fields(new JsonObject
        {
            ["Title"] = page.Title, ["PageLayoutType"] = page.Layout, ["CanvasContent1"] = page.Html,
            ["ClientSideApplicationId"] = "b6917cb1-93a0-4b97-a84d-7cf49975d4ec", ["FileLeafRef"] = page.Name
        }, id, page.Id, page.Created, page.Modified);
        return new Info.ItemInfo
        {
            Id = id, DisplayName = page.Title, FieldValues = values, VersionLabel = $"{page.Version}.0",
            ContentTypeName = "Site Page", ContentTypeId = "0x0101009D1CB255DA76424F860D91F20E6C4118",
            File = new Info.FileInfo
            {
                Name = page.Name, UniqueId = page.Id, ServerRelativeUrl = $"{root}/SitePages/{page.Name}", TimeLastModified = page.Modified,
                Content = System.Text.Encoding.UTF8.GetBytes(page.Html ?? string.Empty)
            }
        };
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
