// Stand-in for Microsoft 365 (SharePoint client endpoint adapter) for running and testing the agent here; not the real service.
// The tenant's sites, users and groups as SharePointClientEndpoints.IStore: each site is a site collection with one web
// (on {tenant}.sharepoint.com); a group's site has the property bag entries GroupType (the group's visibility) and
// GroupAlias (its mail nickname); EnsureUser finds a tenant user by UPN or mail and gives it an id in the web's user list.
// The web's lists are the site's lists and libraries (a library's items are its files and folders) and its Site Pages
// library (its items are the site's pages); its quick launch starts with links to the home page, the libraries and the
// lists. Call changes them: the web's title, description, logo, welcome page and navigation, the site's sharing and
// classification, new lists, list items (fields, attachments) and pages (a page written here is a draft until it is
// published or checked in); list settings the stand-in does not model (hidden, content types, quick launch) are taken
// and not kept. The admin site ({tenant}-admin.sharepoint.com) has the tenant: site properties (owner), the recycle bin
// of site collections (RemoveSite, RemoveDeletedSite, RestoreDeletedSite) and new site collections (CreateSite, with an empty Documents
// library).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using M365.Endpoints;
using Info = SharePointClientEndpoints;

namespace M365.Store;

/// <summary>
/// Each public member takes store.Gate, so every read and change of the shared TenantStore happens
/// one call at a time. FindWeb builds a fresh WebInfo snapshot from the site entries. It also fills
/// in state that later calls look up: item ids for pages that lack one and, at first read, the
/// site's quick launch nodes. Call routes each client call by object kind and method to the web,
/// list, item, file, navigation or tenant handler. Those handlers change the entries in place and
/// throw a QueryException for anything they do not handle. The user ids per web are kept only in
/// this instance.
/// </summary>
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
            if (IsAdminSite(webUrl))
            {
                return new SharePointClientEndpoints.WebInfo { Title = "SharePoint admin center", Url = webUrl, WebTemplate = "TENANTADMIN", ServerRelativeUrl = "/" };
            }

            var site = SiteAt(webUrl);
            if (site == null)
            {
                return null;
            }

            var web = new SharePointClientEndpoints.WebInfo
            {
                Title = site.DisplayName, Url = site.WebUrl, WebTemplate = site.Template.Split('#')[0], Id = site.WebId,
                Description = site.Description, ServerRelativeUrl = site.ServerRelativeUrl, SiteLogoUrl = site.LogoUrl,
                WelcomePage = site.WelcomePage ?? (site.Pages.Count > 0 ? $"SitePages/{site.Pages[0].Name}" : null),
                UseShared = site.UseSharedNavigation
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
                    ServerRelativeUrl = ListUrl(site, list, drive),
                    Items = drive != null ? LibraryItems(root, list, drive) : list.Items.Where(i => !i.Deleted).Select(i => ListItem(root, list, i)).ToList()
                });
            }

            foreach (var page in site.Pages.Where(p => p.ItemId == 0))
            {
                page.ItemId = site.Pages.Max(p => p.ItemId) + 1;
            }

            web.Lists.Add(new Info.ListInfo
            {
                Id = SitePagesId(site), Title = "Site Pages", BaseType = 1, BaseTemplate = 119,
                LastItemModifiedDate = site.Pages.Select(p => p.Modified).Append(site.Created).Max(),
                ServerRelativeUrl = $"{root}/SitePages",
                Items = site.Pages.Select(page => PageItem(root, page)).ToList()
            });

            web.QuickLaunch = Navigation(QuickLaunch(site, web));
            web.TopNavigationBar = Navigation(site.TopNavigationBar ??= new List<NavigationNodeEntry>());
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

            var owner = OwnerOf(site);
            return new SharePointClientEndpoints.SiteInfo
            {
                Id = site.SiteCollectionId, Url = site.WebUrl, ShareByEmailEnabled = site.ShareByEmailEnabled, Classification = site.Classification,
                Owner = owner == null ? null : EnsureUser(webUrl, owner.UserPrincipalName)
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

    public object Call(string webUrl, string kind, string key, string method, JsonArray args)
    {
        lock (store.Gate)
        {
            if (kind is "SP.Tenant" or "SP.SiteProperties" or "SP.DeletedSiteProperties")
            {
                return TenantCall(kind, key, method, args);
            }

            var site = SiteAt(webUrl) ?? throw NotServed(kind, method);
            var now = DateTimeOffset.UtcNow;
            switch (kind, method)
            {
                case ("SP.Web", "SetProperty"):
                    // Only these three web properties can be set here; any other name is refused,
                    // whereas SharePoint's web has many more settable properties.
                    _ = Arg(args, 0) switch
                    {
                        "Title" => site.DisplayName = Arg(args, 1),
                        "Description" => site.Description = Arg(args, 1),
                        "SiteLogoUrl" => site.LogoUrl = Arg(args, 1),
                        _ => throw NotServed(kind, $"{method}({Arg(args, 0)})")
                    };
                    return null;
                case ("SP.Web", "Update" or "RootFolder.Update"):
                    site.Modified = now;
                    return null;
                case ("SP.Web", "RootFolder.SetProperty") when Arg(args, 0) == "WelcomePage":
                    site.WelcomePage = Arg(args, 1);
                    return null;
                case ("SP.Web", "Navigation.SetProperty") when Arg(args, 0) == "UseShared":
                    site.UseSharedNavigation = args[1]?.GetValue<bool>() ?? false;
                    return null;
                case ("SP.Web", "QuickLaunch.Add"):
                    return AddNode(site, site.QuickLaunch, args);
                case ("SP.Web", "TopNavigationBar.Add"):
                    return AddNode(site, site.TopNavigationBar ??= new List<NavigationNodeEntry>(), args);
                case ("SP.Web", "Lists.Add"):
                    return AddList(site, args?[0] as JsonObject ?? throw NotServed(kind, method));
                case ("SP.Site", "SetProperty"):
                    _ = Arg(args, 0) switch
                    {
                        "ShareByEmailEnabled" => site.ShareByEmailEnabled = args[1]?.GetValue<bool>() ?? false,
                        "Classification" => (site.Classification = Arg(args, 1)) != null,
                        _ => throw NotServed(kind, $"{method}({Arg(args, 0)})")
                    };
                    return null;
                case ("SP.NavigationNode", _):
                    return NodeCall(site, int.Parse(key), method, args);
                case ("SP.List", _):
                    return ListCall(site, Guid.Parse(key), method, args, now);
                case ("SP.ListItem", _):
                    return ItemCall(site, key, method, args, now);
                case ("SP.Attachment", "DeleteObject"):
                {
                    var parts = key.Split('/', 3);
                    var item = ListItemOf(site, parts[0] + "/" + parts[1]);
                    item.Attachments.RemoveAll(a => string.Equals(a.Name, parts[2], StringComparison.OrdinalIgnoreCase));
                    item.Modified = now;
                    return null;
                }
                case ("SP.File", _):
                    return FileCall(site, key, method);
                default:
                    throw NotServed(kind, method);
            }
        }
    }

    public IDictionary<string, object> TenantSite(string url, bool deleted)
    {
        lock (store.Gate)
        {
            var site = deleted ? RecycledAt(url) : SiteAt(url);
            if (site == null)
            {
                return null;
            }

            return deleted
                ? new Dictionary<string, object> { ["Url"] = site.WebUrl, ["Status"] = "Recycled", ["DeletionTime"] = site.Deleted?.UtcDateTime }
                : new Dictionary<string, object>
                {
                    ["Url"] = site.WebUrl, ["Title"] = site.DisplayName, ["Status"] = "Active", ["LockState"] = "Unlock",
                    ["Owner"] = OwnerOf(site)?.UserPrincipalName
                };
        }
    }

    /// <summary>
    /// The tenant's operations: RemoveSite (to the recycle bin), RemoveDeletedSite (from it), RestoreDeletedSite,
    /// CreateSite, and a site's Owner (SetProperty, then Update); each completes at once.
    /// </summary>
    private object TenantCall(string kind, string key, string method, JsonArray args)
    {
        switch (kind, method)
        {
            case ("SP.Tenant", "RemoveSite"):
            {
                var site = SiteAt(Arg(args, 0)) ?? throw CannotGetSite(Arg(args, 0));
                store.Sites.Remove(site);
                site.Deleted = DateTimeOffset.UtcNow;
                store.RecycledSites.Add(site);
                return "operation";
            }
            case ("SP.Tenant", "RemoveDeletedSite"):
            {
                var site = RecycledAt(Arg(args, 0)) ?? throw CannotGetSite(Arg(args, 0));
                store.RecycledSites.Remove(site);
                return "operation";
            }
            case ("SP.Tenant", "RestoreDeletedSite"):
            {
                var site = RecycledAt(Arg(args, 0)) ?? throw CannotGetSite(Arg(args, 0));
                store.RecycledSites.Remove(site);
                site.Deleted = null;
                store.Sites.Add(site);
                return "operation";
            }
            case ("SP.Tenant", "CreateSite"):
            {
                var properties = args?[0] as JsonObject ?? throw NotServed(kind, method);
                var url = (string)properties["Url"];
                if (SiteAt(url) != null || RecycledAt(url) != null)
                {
                    throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType, $"A site already exists at url {url}.");
                }

                var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) && string.Equals(uri.Host, store.SharePointHost, StringComparison.OrdinalIgnoreCase)
                    ? Uri.UnescapeDataString(uri.AbsolutePath).Trim('/').Split('/')
                    : throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType, $"The site url {url} is not on {store.SharePointHost}.");
                if (path is not ([""] or ["sites" or "teams", _]))
                {
                    throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType, $"The site url {url} is not a site collection's url.");
                }

                var owner = store.FindUser((string)properties["Owner"]) ?? throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType,
                    $"The user {(string)properties["Owner"]} could not be found.");
                store.CreateSite(path[^1], (string)properties["Title"] ?? path[^1], (string)properties["Template"] ?? "STS#3", owner.Id);
                return "operation";
            }
            case ("SP.SiteProperties", "SetProperty") when Arg(args, 0) == "Owner":
            {
                var site = SiteAt(key) ?? throw CannotGetSite(key);
                site.OwnerUserId = (store.FindUser(Arg(args, 1)) ?? throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType,
                    $"The user {Arg(args, 1)} could not be found.")).Id;
                return null;
            }
            case ("SP.SiteProperties", "Update"):
                return "operation";
            default:
                throw NotServed(kind, method);
        }
    }

    private static object NodeCall(SiteEntry site, int id, string method, JsonArray args)
    {
        var (node, siblings) = FindNode(site.QuickLaunch, id) ?? FindNode(site.TopNavigationBar ?? new List<NavigationNodeEntry>(), id)
                               ?? throw new Info.QueryException(Info.ItemMissingCode, Info.ArgumentType, "The navigation node does not exist.");
        switch (method)
        {
            case "Children.Add":
                return AddNode(site, node.Children, args);
            case "SetProperty" when Arg(args, 0) == "IsVisible":
                node.IsVisible = args[1]?.GetValue<bool>() ?? true;
                return null;
            case "Update":
                return null;
            case "DeleteObject":
                siblings.Remove(node);
                return null;
            default:
                throw NotServed("SP.NavigationNode", method);
        }
    }

    private object ListCall(SiteEntry site, Guid listId, string method, JsonArray args, DateTimeOffset now)
    {
        if (listId == SitePagesId(site) && method == "RootFolder.Files.Add")
        {
            return AddPage(site, args?[0] as JsonObject ?? throw NotServed("SP.List", method), now);
        }

        // Lists backed by a drive (libraries) are left out of this lookup, so calls on a library
        // give "List does not exist" here, although FindWeb shows those libraries and SharePoint
        // serves calls on them.
        var list = site.Lists.FirstOrDefault(l => l.Id == listId && l.DriveId == null)
                   ?? throw new Info.QueryException(Info.NotFoundCode, Info.FileNotFoundType, "List does not exist.");
        switch (method)
        {
            case "SetProperty" when Arg(args, 0) == "Description":
                list.Description = Arg(args, 1);
                return null;
            case "SetProperty" when Arg(args, 0) is "Hidden" or "ContentTypesEnabled" or "OnQuickLaunch":
                return null;
            case "Update":
                list.Modified = now;
                return null;
            case "AddItem":
            {
                var item = new ListItemEntry { Id = list.NextItemId++, Created = now, Modified = now, ChangeSeq = ++list.Seq };
                list.Items.Add(item);
                return item.Id;
            }
            default:
                throw NotServed("SP.List", method);
        }
    }

    private static object ItemCall(SiteEntry site, string key, string method, JsonArray args, DateTimeOffset now)
    {
        if (key.StartsWith($"{SitePagesId(site)}/", StringComparison.OrdinalIgnoreCase))
        {
            var page = site.Pages.FirstOrDefault(p => p.ItemId.ToString() == key.Split('/')[1])
                       ?? throw new Info.QueryException(Info.ItemMissingCode, Info.ArgumentType, "Item does not exist.");
            switch (method)
            {
                case "SetFieldValue":
                    _ = Arg(args, 0) switch
                    {
                        "Title" => page.Title = Arg(args, 1),
                        "PageLayoutType" => page.Layout = Arg(args, 1),
                        "CanvasContent1" or "WikiField" => page.Html = Arg(args, 1),
                        "FileLeafRef" or "UniqueId" or "ID" => throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType,
                            $"The field {Arg(args, 0)} is read-only."),
                        var name => (page.Fields[name] = args[1]?.DeepClone())?.ToJsonString()
                    };
                    return null;
                case "Update":
                    page.Modified = now;
                    page.Version++;
                    return null;
                default:
                    throw NotServed("SP.ListItem", method);
            }
        }

        var item = ListItemOf(site, key);
        switch (method)
        {
            case "SetFieldValue":
                // Any field name is accepted and stored here; SharePoint rejects a field that the
                // list does not have.
                item.Fields[Arg(args, 0)] = args[1]?.DeepClone();
                return null;
            case "Update":
                item.Modified = now;
                item.Version++;
                return null;
            case "AttachmentFiles.Add":
            {
                var info = args?[0] as JsonObject ?? throw NotServed("SP.ListItem", method);
                var name = (string)info["FileName"];
                if (item.Attachments.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType, $"The specified name is already in use: {name}.");
                }

                item.Attachments.Add(new AttachmentEntry
                {
                    Id = $"{item.Id}:{Guid.NewGuid():N}",
                    Name = name,
                    Content = info["ContentStream"] is { } content ? Convert.FromBase64String((string)content) : [],
                    Modified = now
                });
                item.Modified = now;
                return name;
            }
            default:
                throw NotServed("SP.ListItem", method);
        }
    }

    /// <summary>Publishing or checking in a page; deleting a page.</summary>
    private static object FileCall(SiteEntry site, string url, string method)
    {
        var page = site.Pages.FirstOrDefault(p => string.Equals($"{site.ServerRelativeUrl.TrimEnd('/')}/SitePages/{p.Name}", url, StringComparison.OrdinalIgnoreCase))
                   ?? throw NotServed("SP.File", method);
        switch (method)
        {
            case "Publish" or "CheckIn":
                page.Published = true;
                return null;
            case "DeleteObject":
                site.Pages.Remove(page);
                return null;
            default:
                throw NotServed("SP.File", method);
        }
    }

    /// <summary>A new page, named as the file, with the file's content (or that content for the page of that name with overwrite).</summary>
    private static object AddPage(SiteEntry site, JsonObject info, DateTimeOffset now)
    {
        var name = ((string)info["Url"])?.Split('/').Last() ?? throw NotServed("SP.List", "RootFolder.Files.Add");
        var html = info["Content"] is { } content ? Encoding.UTF8.GetString(Convert.FromBase64String((string)content)) : string.Empty;
        var page = site.Pages.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (page != null && info["Overwrite"]?.GetValue<bool>() != true)
        {
            throw new Info.QueryException(-2130575257, Info.SPExceptionType, $"A file with the name SitePages/{name} already exists.");
        }

        if (page == null)
        {
            page = new PageEntry
            {
                Id = Guid.NewGuid(), Name = name, Title = Path.GetFileNameWithoutExtension(name), Created = now,
                ItemId = site.Pages.Select(p => p.ItemId).Append(0).Max() + 1
            };
            site.Pages.Add(page);
        }

        page.Html = html;
        page.Modified = now;
        page.Published = false;
        return $"{site.ServerRelativeUrl.TrimEnd('/')}/SitePages/{name}";
    }

    /// <summary>A new custom list (or announcements, contacts, events, tasks) of this title.</summary>
    private static object AddList(SiteEntry site, JsonObject info)
    {
        var title = (string)info["Title"];
        if (string.IsNullOrWhiteSpace(title) || site.Lists.Any(l => string.Equals(l.DisplayName, title, StringComparison.OrdinalIgnoreCase)))
        {
            throw new Info.QueryException(Info.SPExceptionCode, Info.SPExceptionType,
                "A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
        }

        // Only generic lists and these four templates can be created here; SharePoint also creates
        // document libraries and other list templates.
        var template = (int?)info["TemplateType"] switch
        {
            null or 0 or 100 => "genericList",
            104 => "announcements",
            105 => "contacts",
            106 => "events",
            107 => "tasks",
            var other => throw NotServed("SP.Web", $"Lists.Add (template {other})")
        };
        var now = DateTimeOffset.UtcNow;
        var list = new ListEntry
        {
            Id = Guid.NewGuid(), DisplayName = title, Name = title.Replace(" ", string.Empty), Template = template,
            Description = (string)info["Description"] ?? string.Empty, Created = now, Modified = now
        };
        site.Lists.Add(list);
        return list.Id.ToString();
    }

    private static object AddNode(SiteEntry site, List<NavigationNodeEntry> nodes, JsonArray args)
    {
        var info = args?[0] as JsonObject ?? throw NotServed("SP.NavigationNodeCollection", "Add");
        var node = new NavigationNodeEntry
        {
            Id = site.NextNodeId++, Title = (string)info["Title"], Url = (string)info["Url"], IsExternal = info["IsExternal"]?.GetValue<bool>() ?? false
        };
        if (info["AsLastNode"]?.GetValue<bool>() == false)
        {
            nodes.Insert(0, node);
        }
        else
        {
            nodes.Add(node);
        }

        return node.Id;
    }

    private static (NavigationNodeEntry Node, List<NavigationNodeEntry> Siblings)? FindNode(List<NavigationNodeEntry> nodes, int id)
    {
        foreach (var node in nodes)
        {
            if (node.Id == id)
            {
                return (node, nodes);
            }

            if (FindNode(node.Children, id) is { } child)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>The site's quick launch, made at its first read: the home page, then the libraries and lists of the web.</summary>
    private static List<NavigationNodeEntry> QuickLaunch(SiteEntry site, SharePointClientEndpoints.WebInfo web)
    {
        if (site.QuickLaunch == null)
        {
            site.QuickLaunch = new List<NavigationNodeEntry> { new() { Id = site.NextNodeId++, Title = "Home", Url = $"{site.ServerRelativeUrl.TrimEnd('/')}/" } };
            foreach (var list in web.Lists.Where(l => l.BaseTemplate != 119))
            {
                site.QuickLaunch.Add(new NavigationNodeEntry { Id = site.NextNodeId++, Title = list.Title, Url = list.ServerRelativeUrl });
            }
        }

        return site.QuickLaunch;
    }

    private static List<Info.NodeInfo> Navigation(List<NavigationNodeEntry> nodes) =>
        nodes.Select(node => new Info.NodeInfo
        {
            Id = node.Id, Title = node.Title, Url = node.Url, IsExternal = node.IsExternal, IsVisible = node.IsVisible,
            Children = Navigation(node.Children)
        }).ToList();

    private UserEntry OwnerOf(SiteEntry site)
    {
        var owner = site.OwnerUserId ?? (site.GroupId != null ? store.FindGroup(site.GroupId)?.OwnerIds.FirstOrDefault() : store.Users.FirstOrDefault()?.Id);
        return store.FindUser(owner);
    }

    private static ListItemEntry ListItemOf(SiteEntry site, string key)
    {
        var parts = key.Split('/');
        var list = site.Lists.FirstOrDefault(l => l.Id.ToString() == parts[0] && l.DriveId == null)
                   ?? throw new Info.QueryException(Info.NotFoundCode, Info.FileNotFoundType, "List does not exist.");
        return list.Items.FirstOrDefault(i => !i.Deleted && i.Id.ToString() == parts[1])
               ?? throw new Info.QueryException(Info.ItemMissingCode, Info.ArgumentType, "Item does not exist.");
    }

    private static Guid SitePagesId(SiteEntry site) => Ids.Guid($"list:{site.Name}/SitePages");

    private static string ListUrl(SiteEntry site, ListEntry list, DriveEntry drive) =>
        drive != null ? $"{site.ServerRelativeUrl.TrimEnd('/')}/{list.Name}" : $"{site.ServerRelativeUrl.TrimEnd('/')}/Lists/{list.Name}";

    private static string Arg(JsonArray args, int index) => args is { } a && a.Count > index ? a[index]?.ToString() : null;

    private static Info.QueryException NotServed(string kind, string method) =>
        new(Info.InvalidQueryCode, Info.InvalidQueryType, $"'{method}' of '{kind}' is not served by this stand-in.");

    private static Info.QueryException CannotGetSite(string url) => new(Info.SPExceptionCode, Info.SPExceptionType, $"Cannot get site {url}.");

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

    private static Info.ItemInfo PageItem(string root, PageEntry page)
    {
        var fields = page.Fields.DeepClone().AsObject();
        fields["Title"] = page.Title;
        fields["PageLayoutType"] = page.Layout;
        fields["CanvasContent1"] = page.Html;
        fields["ClientSideApplicationId"] ??= "b6917cb1-93a0-4b97-a84d-7cf49975d4ec";
        fields["FileLeafRef"] = page.Name;
        var values = Fields(fields, page.ItemId, page.Id, page.Created, page.Modified);
        return new Info.ItemInfo
        {
            Id = page.ItemId, DisplayName = page.Title, FieldValues = values, VersionLabel = $"{page.Version}.0",
            ContentTypeName = "Site Page", ContentTypeId = "0x0101009D1CB255DA76424F860D91F20E6C4118",
            File = new Info.FileInfo
            {
                Name = page.Name, UniqueId = page.Id, ServerRelativeUrl = $"{root}/SitePages/{page.Name}", TimeLastModified = page.Modified,
                Content = Encoding.UTF8.GetBytes(page.Html ?? string.Empty), Level = page.Published ? 1 : 2
            }
        };
    }

    private bool IsAdminSite(string webUrl) =>
        Uri.TryCreate(webUrl, UriKind.Absolute, out var uri) && string.Equals(uri.Host, store.SharePointAdminHost, StringComparison.OrdinalIgnoreCase)
                                                            && uri.AbsolutePath.Trim('/').Length == 0;

    /// <summary>The site whose web is at this URL (host and path; the port is ignored).</summary>
    private SiteEntry SiteAt(string webUrl) => At(store.Sites, webUrl);

    private SiteEntry RecycledAt(string webUrl) => At(store.RecycledSites, webUrl);

    private static SiteEntry At(List<SiteEntry> sites, string webUrl)
    {
        if (!Uri.TryCreate(webUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
        return sites.FirstOrDefault(s => string.Equals(s.HostName, uri.Host, StringComparison.OrdinalIgnoreCase)
                                         && string.Equals(s.ServerRelativeUrl.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase));
    }
}
