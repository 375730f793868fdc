// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: SharePoint sites (root, by id, by path, search, a group's site), their lists, list items (read, fields
// changed) and columns.
// (Site libraries as drives are in GraphDriveEndpoints; SharePoint's own CSOM endpoints come in a separate file.)
using System.Text.Json.Nodes;
using M365.Store;

namespace M365.Endpoints;

public static class GraphSiteEndpoints
{
    public static void MapGraphSites(this GraphRouter graph)
    {
        graph.Get("sites", r =>
        {
            lock (r.Store.Gate)
            {
                // ?search=text (or * for all) as the agent's import asks.
                var search = r.Query("search")?.Trim('"', '\'') ?? "*";
                var sites = r.Store.Sites
                    .Where(s => search == "*" || s.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) || s.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Select(s => Site(r.Store, s)).ToList();
                return r.Json(r.Page(sites, "sites"));
            }
        });

        graph.Get("sites/root", r => WithSite(r, _ => r.Store.Sites.First(s => s.Name.Length == 0), s => r.Json(r.Select(Site(r.Store, s)))));
        graph.Get("sites/byPath/{host}/{path}", r => WithSite(r, store => ByPath(store, r["host"], r["path"]), s => r.Json(r.Select(Site(r.Store, s)))));
        graph.Get("groups/{group}/sites/root", r => WithSite(r, store =>
        {
            var group = store.FindGroup(r["group"]) ?? throw GraphUsersEndpoints.NotFound(r["group"]);
            return store.FindSite(group.SiteId);
        }, s => r.Json(r.Select(Site(r.Store, s)))));
        graph.Get("sites/{site}", r =>
        {
            lock (r.Store.Gate)
            {
                // A user's personal site (its OneDrive's site), known by the siteId its drive items give.
                var owner = r.Store.FindSite(r["site"]) == null
                    ? r.Store.Users.FirstOrDefault(u => u.Drive != null && string.Equals(u.Drive.SiteId, r["site"], StringComparison.OrdinalIgnoreCase))
                    : null;
                if (owner != null)
                {
                    return r.Json(r.Select(new JsonObject
                    {
                        ["id"] = owner.Drive.SiteId,
                        ["name"] = owner.DisplayName,
                        ["displayName"] = owner.DisplayName,
                        ["webUrl"] = owner.Drive.WebUrl[..owner.Drive.WebUrl.LastIndexOf('/')],
                        ["siteCollection"] = new JsonObject { ["hostname"] = r.Store.SharePointMyHost },
                    }));
                }
            }

            return WithSite(r, store => store.FindSite(r["site"]), s => r.Json(r.Select(Site(r.Store, s))));
        });
        graph.Get("sites/{site}/sites", r => WithSite(r, store => store.FindSite(r["site"]), _ => r.Json(r.Page(new List<JsonObject>(), "sites"))));

        graph.Get("sites/{site}/lists", r => WithSite(r, store => store.FindSite(r["site"]),
            s => r.Json(r.Page(s.Lists.Select(l => List(s, l)).ToList(), $"sites('{s.Id}')/lists"))));
        graph.Get("sites/{site}/lists/{list}", r => WithSite(r, store => store.FindSite(r["site"]),
            s => r.Json(r.Select(List(s, ListOf(s, r["list"]))))));
        graph.Get("sites/{site}/lists/{list}/columns", r => WithSite(r, store => store.FindSite(r["site"]), s =>
        {
            var list = ListOf(s, r["list"]);
            var columns = list.Columns.Select(c => c!.DeepClone().AsObject()).Prepend(new JsonObject
            {
                ["name"] = "Title",
                ["displayName"] = "Title",
                ["columnGroup"] = "Custom Columns",
                ["text"] = new JsonObject { ["maxLength"] = 255 },
            }).ToList();
            return r.Json(r.Page(columns, "columns"));
        }));
        graph.Get("sites/{site}/lists/{list}/items", r => WithSite(r, store => store.FindSite(r["site"]), s =>
        {
            var list = ListOf(s, r["list"]);
            var items = list.Items.Where(i => !i.Deleted).Select(i => ListItem(r, s, list, i)).ToList();
            return r.Json(r.Page(items, "listItems", defaultPageSize: 200));
        }));
        // PATCH .../items/{item}/fields {"Name": value, ...}: sets the fields; the item is modified now.
        graph.Patch("sites/{site}/lists/{list}/items/{item}/fields", async r =>
        {
            var body = await r.BodyAsync();
            await WithSite(r, store => store.FindSite(r["site"]), s =>
            {
                var list = ListOf(s, r["list"]);
                var item = list.Items.FirstOrDefault(i => !i.Deleted && i.Id.ToString() == r["item"])
                           ?? throw new GraphException(404, "itemNotFound", "The specified list item was not found.");
                foreach (var (name, value) in body)
                {
                    item.Fields[name] = value?.DeepClone();
                }

                item.Modified = DateTimeOffset.UtcNow;
                item.Version++;
                item.ChangeSeq = ++list.Seq;
                return r.Json(ListItem(r, s, list, item)["fields"] as JsonObject ?? item.Fields.DeepClone().AsObject());
            });
        });
        graph.Get("sites/{site}/lists/{list}/items/{item}", r => WithSite(r, store => store.FindSite(r["site"]), s =>
        {
            var list = ListOf(s, r["list"]);
            var item = list.Items.FirstOrDefault(i => !i.Deleted && i.Id.ToString() == r["item"])
                       ?? throw new GraphException(404, "itemNotFound", "The specified list item was not found.");
            return r.Json(r.Select(ListItem(r, s, list, item)));
        }));
    }

    private static Task WithSite(GraphRequest r, Func<TenantStore, SiteEntry> find, Func<SiteEntry, Task> action)
    {
        lock (r.Store.Gate)
        {
            return action(find(r.Store) ?? throw SiteNotFound());
        }
    }

    public static GraphException SiteNotFound() => new(404, "itemNotFound", "Requested site could not be found");

    private static SiteEntry ByPath(TenantStore store, string host, string path)
    {
        if (!string.Equals(host, store.SharePointHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parts = path.Trim('/').Split('/');
        var name = parts.Length >= 2 && parts[0] is "sites" or "teams" ? parts[1] : path.Trim('/');
        return store.Sites.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static ListEntry ListOf(SiteEntry site, string idOrName) =>
        site.Lists.FirstOrDefault(l => string.Equals(l.Id.ToString(), idOrName, StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(l.DisplayName, idOrName, StringComparison.OrdinalIgnoreCase))
        ?? throw new GraphException(404, "itemNotFound", "The specified list was not found");

    public static JsonObject Site(TenantStore store, SiteEntry site)
    {
        var result = new JsonObject
        {
            ["id"] = site.Id,
            ["name"] = site.Name.Length == 0 ? string.Empty : site.Name,
            ["displayName"] = site.DisplayName,
            ["description"] = site.Description,
            ["webUrl"] = site.WebUrl,
            ["createdDateTime"] = GraphEndpoints.Date(site.Created),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(site.Modified),
            ["siteCollection"] = new JsonObject { ["hostname"] = site.HostName },
        };
        if (site.Name.Length == 0)
        {
            result["root"] = new JsonObject();
        }

        foreach (var (key, value) in site.Extra)
        {
            result[key] = value?.DeepClone();
        }

        return result;
    }

    public static JsonObject List(SiteEntry site, ListEntry list) => new()
    {
        ["@odata.etag"] = $"\"{list.Id},{list.Seq}\"",
        ["id"] = list.Id.ToString(),
        ["name"] = list.Name,
        ["displayName"] = list.DisplayName,
        ["description"] = list.Description ?? string.Empty,
        ["createdDateTime"] = GraphEndpoints.Date(list.Created),
        ["lastModifiedDateTime"] = GraphEndpoints.Date(list.Modified),
        ["webUrl"] = list.Template == "documentLibrary" ? $"{site.WebUrl}/{Uri.EscapeDataString(list.Name)}" : $"{site.WebUrl}/Lists/{Uri.EscapeDataString(list.Name)}",
        ["list"] = new JsonObject { ["contentTypesEnabled"] = false, ["hidden"] = false, ["template"] = list.Template },
        ["parentReference"] = new JsonObject { ["siteId"] = site.Id },
    };

    public static JsonObject ListItem(GraphRequest r, SiteEntry site, ListEntry list, ListItemEntry item)
    {
        var fields = item.Fields.DeepClone().AsObject();
        fields["id"] = item.Id.ToString();
        fields["Created"] = GraphEndpoints.Date(item.Created);
        fields["Modified"] = GraphEndpoints.Date(item.Modified);
        var result = new JsonObject
        {
            ["@odata.etag"] = $"\"{Ids.Guid($"{list.Id}/{item.Id}")},{item.Version}\"",
            ["id"] = item.Id.ToString(),
            ["createdDateTime"] = GraphEndpoints.Date(item.Created),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(item.Modified),
            ["eTag"] = $"\"{Ids.Guid($"{list.Id}/{item.Id}")},{item.Version}\"",
            ["webUrl"] = $"{site.WebUrl}/Lists/{Uri.EscapeDataString(list.Name)}/{item.Id}_.000",
            ["createdBy"] = GraphEndpoints.IdentitySet(r.Store, item.CreatedByUserId),
            ["lastModifiedBy"] = GraphEndpoints.IdentitySet(r.Store, item.ModifiedByUserId),
            ["parentReference"] = new JsonObject { ["id"] = list.Id.ToString(), ["siteId"] = site.Id },
            ["contentType"] = new JsonObject { ["id"] = "0x0100", ["name"] = "Item" },
        };
        if (r.Query("expand")?.Contains("fields", StringComparison.OrdinalIgnoreCase) == true || r.Query("select") != null)
        {
            result["fields"] = fields;
        }

        return result;
    }
}
