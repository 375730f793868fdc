// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: drives (a user's OneDrive, a site's libraries) and their items: get, children, by path, content (download,
// and small uploads with PUT), upload sessions for large files, new folders, delete, delta, sharing links. The download URL of an
// item is a pre-authenticated link on the SharePoint host (/_layouts/15/download.aspx?...&tempauth=...), and so is
// the upload URL of a session (/_api/v2.0/drives/{drive}/uploadSession?guid=...&tempauth=...); both are served here.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using M365.Store;

namespace M365.Endpoints;

public static class GraphDriveEndpoints
{
    public static void MapGraphDrives(this GraphRouter graph)
    {
        // A drive is reached as drives/{drive}, users/{user}/drive, sites/{site}/drive (its default library),
        // sites/{site}/drives/{drive}.
        foreach (var prefix in new[] { "drives/{drive}", "users/{user}/drive", "sites/{site}/drive", "sites/{site}/drives/{drive}", "groups/{group}/drive" })
        {
            graph.Get(prefix, r => WithDrive(r, d => r.Json(r.Select(Drive(r.Store, d)))));
            graph.Get(prefix + "/root", r => WithDrive(r, d => r.Json(r.Select(Item(r, d, d.Items[d.RootId])))));
            graph.Get(prefix + "/root/children", r => WithDrive(r, d => Children(r, d, d.Items[d.RootId])));
            graph.Post(prefix + "/root/children", r => NewFolder(r));
            graph.Get(prefix + "/root/delta", r => WithDrive(r, d => Delta(r, d)));
            graph.Get(prefix + "/root/itemByPath/{path}", r => WithDrive(r, d => r.Json(r.Select(Item(r, d, ByPath(d, d.RootId, r["path"]))))));
            graph.Get(prefix + "/root/itemByPath/{path}/children", r => WithDrive(r, d => Children(r, d, ByPath(d, d.RootId, r["path"]))));
            graph.Get(prefix + "/root/itemByPath/{path}/content", r => WithDrive(r, d => Content(r, ByPath(d, d.RootId, r["path"]))));
            graph.Put(prefix + "/root/itemByPath/{path}/content", r => Upload(r, (d, _) => (d.RootId, r["path"])));
            graph.Post(prefix + "/root/itemByPath/{path}/createUploadSession", r => CreateUploadSession(r, d => (d.RootId, r["path"])));
            graph.Get(prefix + "/items/{item}", r => WithDrive(r, d => r.Json(r.Select(Item(r, d, ItemOf(d, r["item"]))))));
            graph.Get(prefix + "/items/{item}/children", r => WithDrive(r, d => Children(r, d, ItemOf(d, r["item"]))));
            graph.Post(prefix + "/items/{item}/children", r => NewFolder(r));
            graph.Get(prefix + "/items/{item}/content", r => WithDrive(r, d => Content(r, ItemOf(d, r["item"]))));
            graph.Put(prefix + "/items/{item}/content", r => Upload(r, (d, _) => (ItemOf(d, r["item"]).ParentId, ItemOf(d, r["item"]).Name)));
            graph.Get(prefix + "/items/{item}/itemByPath/{path}", r => WithDrive(r, d => r.Json(r.Select(Item(r, d, ByPath(d, ItemOf(d, r["item"]).Id, r["path"]))))));
            graph.Put(prefix + "/items/{item}/itemByPath/{path}/content", r => Upload(r, (d, _) => (ItemOf(d, r["item"]).Id, r["path"])));
            graph.Post(prefix + "/items/{item}/itemByPath/{path}/createUploadSession", r => CreateUploadSession(r, d => (ItemOf(d, r["item"]).Id, r["path"])));
            graph.Post(prefix + "/items/{item}/createLink", r => CreateLink(r));
            graph.Delete(prefix + "/items/{item}", r => WithDrive(r, d =>
            {
                var item = ItemOf(d, r["item"]);
                if (item.Id == d.RootId)
                {
                    throw new GraphException(403, "accessDenied", "The root of a drive cannot be deleted.");
                }

                Remove(d, item);
                return r.NoContent();
            }));
        }

        graph.Get("users/{user}/drives", r => WithUser(r, u => r.Json(r.Page(
            u.Drive == null ? new List<JsonObject>() : new List<JsonObject> { Drive(r.Store, u.Drive) }, "drives"))));
        graph.Get("sites/{site}/drives", r =>
        {
            lock (r.Store.Gate)
            {
                var site = r.Store.FindSite(r["site"]) ?? throw GraphSiteEndpoints.SiteNotFound();
                return r.Json(r.Page(site.Drives.Select(d => Drive(r.Store, d)).ToList(), "drives"));
            }
        });
    }

    /// <summary>GET https://{tenant}[-my].sharepoint.com/_layouts/15/download.aspx?drive=..&amp;item=..&amp;tempauth=.. (no bearer token).</summary>
    public static void MapDriveDownloads(this WebApplication app, TenantStore store)
    {
        app.MapGet("/_layouts/15/download.aspx", (HttpContext http) =>
        {
            string driveId = http.Request.Query["drive"], itemId = http.Request.Query["item"], auth = http.Request.Query["tempauth"];
            lock (store.Gate)
            {
                var drive = store.FindDrive(driveId);
                if (drive == null || !drive.Items.TryGetValue(itemId ?? string.Empty, out var item) || item.Deleted || item.IsFolder)
                {
                    return Results.NotFound();
                }

                if (auth != TempAuth(store, drive.Id, item))
                {
                    return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "unauthenticated", ["message"] = "The tempauth is invalid or expired." } }, statusCode: 401);
                }

                return Results.Bytes(item.Content ?? [], item.ContentType ?? "application/octet-stream", item.Name);
            }
        }).RequireHost($"{store.SharePointHost}", $"{store.SharePointMyHost}");
    }

    private static Task WithDrive(GraphRequest r, Func<DriveEntry, Task> action)
    {
        lock (r.Store.Gate)
        {
            return action(DriveOf(r));
        }
    }

    private static Task WithUser(GraphRequest r, Func<UserEntry, Task> action)
    {
        lock (r.Store.Gate)
        {
            return action(r.Store.FindUser(r["user"]) ?? throw GraphUsersEndpoints.NotFound(r["user"]));
        }
    }

    private static DriveEntry DriveOf(GraphRequest r)
    {
        if (r["drive"] != null)
        {
            return r.Store.FindDrive(r["drive"]) ?? throw new GraphException(404, "itemNotFound", "The resource could not be found.");
        }

        if (r["user"] != null)
        {
            var user = r.Store.FindUser(r["user"]) ?? throw GraphUsersEndpoints.NotFound(r["user"]);
            return user.Drive ?? throw new GraphException(404, "ResourceNotFound", "User's mysite not found.");
        }

        if (r["group"] != null)
        {
            var group = r.Store.FindGroup(r["group"]) ?? throw GraphUsersEndpoints.NotFound(r["group"]);
            return r.Store.FindSite(group.SiteId)?.Drives.FirstOrDefault() ?? throw new GraphException(404, "itemNotFound", "The resource could not be found.");
        }

        var site = r.Store.FindSite(r["site"]) ?? throw GraphSiteEndpoints.SiteNotFound();
        return site.Drives.FirstOrDefault() ?? throw new GraphException(404, "itemNotFound", "The resource could not be found.");
    }

    private static DriveItemEntry ItemOf(DriveEntry drive, string id)
    {
        if (string.Equals(id, "root", StringComparison.OrdinalIgnoreCase))
        {
            return drive.Items[drive.RootId];
        }

        return drive.Items.TryGetValue(id, out var item) && !item.Deleted
            ? item
            : throw new GraphException(404, "itemNotFound", "The resource could not be found.");
    }

    private static DriveItemEntry ByPath(DriveEntry drive, string fromId, string path)
    {
        var current = drive.Items[fromId];
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = drive.Children(current.Id).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                      ?? throw new GraphException(404, "itemNotFound", "The resource could not be found.");
        }

        return current;
    }

    public static JsonObject Drive(TenantStore store, DriveEntry drive)
    {
        var owner = drive.OwnerUserId != null
            ? GraphEndpoints.IdentitySet(store, drive.OwnerUserId)
            : new JsonObject { ["group"] = new JsonObject { ["displayName"] = store.FindSite(drive.SiteId)?.DisplayName } };
        var used = drive.Items.Values.Where(i => !i.Deleted && !i.IsFolder).Sum(i => (long)(i.Content?.Length ?? 0));
        // The quota has a fixed total of 1 TiB and "deleted" is always 0, while Graph reports the
        // drive's real allowance and counts what sits in the recycle bin. Here items marked
        // Deleted are simply left out of "used".
        return new JsonObject
        {
            ["id"] = drive.Id,
            ["name"] = drive.Name,
            ["description"] = string.Empty,
            ["driveType"] = drive.DriveType,
            ["createdDateTime"] = GraphEndpoints.Date(drive.Items[drive.RootId].Created),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(drive.Items.Values.Max(i => i.Modified)),
            ["webUrl"] = drive.WebUrl,
            ["owner"] = owner,
            ["quota"] = new JsonObject { ["deleted"] = 0, ["remaining"] = 1099511627776L - used, ["state"] = "normal", ["total"] = 1099511627776L, ["used"] = used },
        };
    }

    public static JsonObject Item(GraphRequest r, DriveEntry drive, DriveItemEntry item) => Item(r.Store, drive, item);

    public static JsonObject Item(TenantStore store, DriveEntry drive, DriveItemEntry item)
    {
        var path = PathOf(drive, item);
        var result = new JsonObject
        {
            ["@odata.etag"] = Ids.ETag(item.Id, item.Version),
            ["id"] = item.Id,
            ["name"] = item.Name,
            ["eTag"] = Ids.ETag(item.Id, item.Version),
            ["cTag"] = $"\"c:{{{Ids.Guid(item.Id).ToString().ToUpperInvariant()}}},{item.Version}\"",
            ["createdDateTime"] = GraphEndpoints.Date(item.Created),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(item.Modified),
            ["size"] = item.IsFolder ? drive.Items.Values.Where(i => !i.Deleted && IsBelow(drive, i, item.Id)).Sum(i => (long)(i.Content?.Length ?? 0)) : item.Content?.Length ?? 0,
            ["webUrl"] = item.Id == drive.RootId ? drive.WebUrl : drive.WebUrl + "/" + string.Join("/", path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString)),
            ["createdBy"] = GraphEndpoints.IdentitySet(store, item.CreatedByUserId),
            ["lastModifiedBy"] = GraphEndpoints.IdentitySet(store, item.ModifiedByUserId),
            ["fileSystemInfo"] = new JsonObject { ["createdDateTime"] = GraphEndpoints.Date(item.Created), ["lastModifiedDateTime"] = GraphEndpoints.Date(item.Modified) },
        };
        if (item.Id != drive.RootId)
        {
            var parent = drive.Items[item.ParentId];
            result["parentReference"] = new JsonObject
            {
                ["driveType"] = drive.DriveType,
                ["driveId"] = drive.Id,
                ["id"] = parent.Id,
                ["name"] = parent.Id == drive.RootId ? drive.Name : parent.Name,
                ["path"] = "/drive/root:" + PathOf(drive, parent).TrimEnd('/'),
                ["siteId"] = drive.SiteId,
            };
        }
        else
        {
            result["root"] = new JsonObject();
            result["parentReference"] = new JsonObject { ["driveType"] = drive.DriveType, ["driveId"] = drive.Id };
        }

        if (item.IsFolder)
        {
            result["folder"] = new JsonObject { ["childCount"] = drive.Children(item.Id).Count() };
        }
        else
        {
            var content = item.Content ?? [];
            result["file"] = new JsonObject
            {
                ["mimeType"] = item.ContentType ?? "application/octet-stream",
                ["hashes"] = new JsonObject
                {
                    ["sha1Hash"] = Convert.ToHexString(SHA1.HashData(content)),
                    ["sha256Hash"] = Convert.ToHexString(SHA256.HashData(content)),
                    ["quickXorHash"] = QuickXorHash.Compute(content),
                },
            };
            var host = drive.DriveType == "business" ? store.SharePointMyHost : store.SharePointHost;
            result["@microsoft.graph.downloadUrl"] =
                $"https://{host}/_layouts/15/download.aspx?drive={Uri.EscapeDataString(drive.Id)}&item={item.Id}&tempauth={TempAuth(store, drive.Id, item)}";
        }

        foreach (var (key, value) in item.Extra)
        {
            result[key] = value?.DeepClone();
        }

        return result;
    }

    private static Task Children(GraphRequest r, DriveEntry drive, DriveItemEntry parent)
    {
        if (!parent.IsFolder)
        {
            throw new GraphException(400, "invalidRequest", "The item is not a folder.");
        }

        var items = drive.Children(parent.Id).Select(i => Item(r, drive, i)).ToList();
        return r.Json(r.Page(items, "Collection(driveItem)", defaultPageSize: 200));
    }

    private static Task Content(GraphRequest r, DriveItemEntry item)
    {
        if (item.IsFolder)
        {
            throw new GraphException(400, "invalidRequest", "The item is a folder and has no content.");
        }

        // Graph answers GET .../content with a 302 redirect to the item's pre-authenticated
        // download URL. This stub sends the bytes in the response itself, so a client never
        // follows a redirect on this route.
        return r.Bytes(item.Content ?? [], item.ContentType);
    }

    /// <summary>PUT .../content: creates the file (and no folders) or replaces its content.</summary>
    private static async Task Upload(GraphRequest r, Func<DriveEntry, GraphRequest, (string ParentId, string Path)> target)
    {
        var bytes = await r.BodyBytesAsync();
        await WithDrive(r, d =>
        {
            var (parentId, path) = target(d, r);
            var (item, created) = PutFile(r.Store, d, parentId, path, bytes, r.Http.Request.ContentType, "replace");
            return r.Json(Item(r, d, item), created ? 201 : 200);
        });
    }

    /// <summary>
    /// Writes a file at the path below the parent (whose folders must exist): a new file, or the new
    /// content of the file of that name ("fail" refuses that instead).
    /// </summary>
    private static (DriveItemEntry Item, bool Created) PutFile(TenantStore store, DriveEntry d, string parentId, string path, byte[] bytes,
        string contentType, string conflictBehavior)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var parent = parts.Length > 1 ? ByPath(d, parentId, string.Join("/", parts[..^1])) : d.Items[parentId];
        var name = parts[^1];
        var existing = d.Children(parent.Id).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        var now = DateTimeOffset.UtcNow;
        // The creator and modifier written here are the drive's owner (or null when FindUser finds
        // no such user), not whoever made the request. Graph records the identity that made the
        // upload.
        var by = store.FindUser(d.OwnerUserId)?.Id;
        if (existing != null)
        {
            if (existing.IsFolder || conflictBehavior == "fail")
            {
                throw new GraphException(409, "nameAlreadyExists", "An item with that name already exists.");
            }

            existing.Content = bytes;
            existing.ContentType = contentType ?? existing.ContentType;
            existing.Modified = now;
            existing.ModifiedByUserId = by;
            existing.Version++;
            existing.ChangeSeq = d.NextSeq();
            return (existing, false);
        }

        var item = new DriveItemEntry
        {
            Id = Ids.DriveItem($"{d.Id}/{store.Epoch}/{Guid.NewGuid()}"),
            Name = name,
            ParentId = parent.Id,
            Content = bytes,
            ContentType = string.IsNullOrEmpty(contentType) || contentType == "application/octet-stream" ? "application/octet-stream" : contentType,
            Created = now,
            Modified = now,
            CreatedByUserId = by,
            ModifiedByUserId = by,
            ChangeSeq = d.NextSeq(),
        };
        d.Items[item.Id] = item;
        Touch(d, parent);
        return (item, true);
    }

    /// <summary>An open upload session: where the file goes and the bytes received so far.</summary>
    private sealed class UploadSessionEntry
    {
        public string DriveId { get; init; }
        public string ParentId { get; init; }
        public string Path { get; init; }
        public string ConflictBehavior { get; init; }
        public DateTimeOffset Expires { get; init; }
        public MemoryStream Received { get; } = new();
    }

    /// <summary>The open upload sessions by their id, kept under the store's Gate.</summary>
    private static readonly Dictionary<string, UploadSessionEntry> UploadSessions = new();

    /// <summary>
    /// POST .../createUploadSession {"item": {"@microsoft.graph.conflictBehavior"}}: a session whose
    /// pre-authenticated upload URL takes the file's bytes in ranges (PUT with Content-Range); the file
    /// is written when the last byte arrives.
    /// </summary>
    private static async Task CreateUploadSession(GraphRequest r, Func<DriveEntry, (string ParentId, string Path)> target)
    {
        var body = await r.BodyAsync();
        await WithDrive(r, d =>
        {
            var (parentId, path) = target(d);
            var id = Guid.NewGuid().ToString("N");
            var session = new UploadSessionEntry
            {
                DriveId = d.Id,
                ParentId = parentId,
                Path = path,
                ConflictBehavior = (string)body["item"]?["@microsoft.graph.conflictBehavior"] ?? "replace",
                Expires = DateTimeOffset.UtcNow.AddDays(1),
            };
            UploadSessions[id] = session;
            var host = d.DriveType == "business" ? r.Store.SharePointMyHost : r.Store.SharePointHost;
            var state = SessionState(session);
            state["uploadUrl"] = $"https://{host}/_api/v2.0/drives/{Uri.EscapeDataString(d.Id)}/uploadSession?guid={id}&tempauth={SessionAuth(r.Store, id)}";
            return r.Json(state);
        });
    }

    /// <summary>A sharing link of the item ({"type": "view" or "edit", "scope"}): the item's web URL with a share key.</summary>
    private static async Task CreateLink(GraphRequest r)
    {
        var body = await r.BodyAsync();
        await WithDrive(r, d =>
        {
            var item = ItemOf(d, r["item"]);
            var type = (string)body["type"] ?? "view";
            var webUrl = (string)Item(r, d, item)["webUrl"];
            // Each call answers 201, with an id derived from the item and the link type, so asking
            // twice for the same link gives the same id and 201 again. Graph answers 200 when it
            // returns a link that already exists.
            return r.Json(new JsonObject
            {
                ["id"] = Ids.Guid($"link:{item.Id}/{type}").ToString(),
                ["roles"] = new JsonArray(type == "edit" ? "write" : "read"),
                ["link"] = new JsonObject
                {
                    ["type"] = type,
                    ["scope"] = (string)body["scope"] ?? "anonymous",
                    ["webUrl"] = $"{webUrl}?share={Ids.Guid($"share:{item.Id}/{type}"):N}",
                },
            }, 201);
        });
    }

    private static JsonObject SessionState(UploadSessionEntry session) => new()
    {
        ["expirationDateTime"] = GraphEndpoints.Date(session.Expires),
        ["nextExpectedRanges"] = new JsonArray($"{session.Received.Length}-"),
    };

    private static string SessionAuth(TenantStore store, string id) =>
        TokenService.Base64Url(HMACSHA256.HashData(store.SigningKey, Encoding.UTF8.GetBytes($"upload:{id}")));

    /// <summary>
    /// PUT (a range of bytes, "Content-Range: bytes a-b/total", given in order), GET (what is
    /// expected next) and DELETE (cancel) of an upload session's URL, without a bearer token.
    /// </summary>
    public static void MapUploadSessions(this WebApplication app, TenantStore store)
    {
        app.MapMethods("/_api/v2.0/drives/{drive}/uploadSession", ["PUT", "GET", "DELETE"], async (HttpContext http) =>
        {
            string id = http.Request.Query["guid"], auth = http.Request.Query["tempauth"];
            var bytes = new MemoryStream();
            await http.Request.Body.CopyToAsync(bytes);
            lock (store.Gate)
            {
                // Expires is reported in the session state but never checked, so a session stays
                // open until its last byte arrives or a DELETE removes it. Graph drops a session
                // once its expiration time has passed.
                if (id == null || auth != SessionAuth(store, id) || !UploadSessions.TryGetValue(id, out var session))
                {
                    return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "itemNotFound", ["message"] = "The upload session was not found." } }, statusCode: 404);
                }

                if (http.Request.Method == "DELETE")
                {
                    UploadSessions.Remove(id);
                    return Results.NoContent();
                }

                if (http.Request.Method == "GET")
                {
                    return Results.Json(SessionState(session));
                }

                var range = System.Net.Http.Headers.ContentRangeHeaderValue.TryParse(http.Request.Headers.ContentRange, out var r) ? r : null;
                if (range?.From == null || range.To == null || range.Length == null || range.To - range.From + 1 != bytes.Length)
                {
                    return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "invalidRequest", ["message"] = "A Content-Range matching the body is required." } }, statusCode: 400);
                }

                if (range.From != session.Received.Length || range.To >= range.Length)
                {
                    return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "invalidRange", ["message"] = $"Expected the range starting at {session.Received.Length}." } }, statusCode: 416);
                }

                bytes.WriteTo(session.Received);
                if (session.Received.Length < range.Length)
                {
                    return Results.Json(SessionState(session), statusCode: 202);
                }

                UploadSessions.Remove(id);
                var drive = store.FindDrive(session.DriveId);
                try
                {
                    var (item, created) = PutFile(store, drive, session.ParentId, session.Path, session.Received.ToArray(), null, session.ConflictBehavior);
                    return Results.Json(Item(store, drive, item), statusCode: created ? 201 : 200);
                }
                catch (GraphException e)
                {
                    return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } }, statusCode: e.Status);
                }
            }
        }).RequireHost($"{store.SharePointHost}", $"{store.SharePointMyHost}");
    }

    /// <summary>POST .../children {"name", "folder": {}}: a new folder.</summary>
    private static async Task NewFolder(GraphRequest r)
    {
        var body = await r.BodyAsync();
        var name = (string)body["name"] ?? throw new GraphException(400, "invalidRequest", "Property name is required.");
        if (body["folder"] == null)
        {
            throw new GraphException(400, "invalidRequest", "Only folders can be created here; upload files with PUT .../content.");
        }

        await WithDrive(r, d =>
        {
            var parent = ItemOf(d, r["item"] ?? "root");
            var existing = d.Children(parent.Id).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            var conflict = (string)body["@microsoft.graph.conflictBehavior"] ?? "fail";
            if (existing != null && conflict == "fail")
            {
                throw new GraphException(409, "nameAlreadyExists", "The specified item name already exists.");
            }

            if (existing != null && conflict == "replace")
            {
                Remove(d, existing);
            }
            else if (existing != null)
            {
                name = $"{name} 1";
            }

            return r.Json(Item(r, d, AddFolder(r.Store, d, parent, name)), 201);
        });
    }

    /// <summary>A new folder of the name in the parent folder.</summary>
    public static DriveItemEntry AddFolder(TenantStore store, DriveEntry d, DriveItemEntry parent, string name)
    {
        var now = DateTimeOffset.UtcNow;
        var folder = new DriveItemEntry
        {
            Id = Ids.DriveItem($"{d.Id}/{store.Epoch}/{Guid.NewGuid()}"),
            Name = name,
            ParentId = parent.Id,
            IsFolder = true,
            Created = now,
            Modified = now,
            CreatedByUserId = d.OwnerUserId,
            ModifiedByUserId = d.OwnerUserId,
            ChangeSeq = d.NextSeq(),
        };
        d.Items[folder.Id] = folder;
        Touch(d, parent);
        return folder;
    }

    private static void Remove(DriveEntry drive, DriveItemEntry item)
    {
        foreach (var child in drive.Children(item.Id).ToList())
        {
            Remove(drive, child);
        }

        // Graph moves a deleted item to the recycle bin, from where it can be restored. Here the
        // item only gets Deleted set and stays in Items, where ItemOf hides it and delta reports
        // it.
        item.Deleted = true;
        item.ChangeSeq = drive.NextSeq();
        Touch(drive, drive.Items[item.ParentId]);
    }

    private static void Touch(DriveEntry drive, DriveItemEntry folder)
    {
        folder.Modified = DateTimeOffset.UtcNow;
        folder.ChangeSeq = drive.NextSeq();
    }

    /// <summary>root/delta: everything (pages), then only what changed after the token; deleted items carry "deleted".</summary>
    private static Task Delta(GraphRequest r, DriveEntry drive)
    {
        var token = r.Query("token");
        long since = 0;
        if (!string.IsNullOrEmpty(token))
        {
            // There is no special case for token=latest, which Graph answers with no items and a
            // delta link for the current state. Here "latest" is decoded and checked like any
            // other token.
            var parts = Encoding.UTF8.GetString(TokenService.FromBase64Url(token)).Split(':');
            if (parts.Length != 3 || parts[0] != r.Store.Epoch || parts[1] != drive.Id || !long.TryParse(parts[2], out since) || since > drive.Seq)
            {
                throw new GraphException(410, "resyncRequired", "Resync required. Replace any local items with the server's version (including deletes) if you're sure that the service was up to date with your local changes when you last sync'd. Upload any local changes that the server doesn't know about.");
            }
        }

        var items = drive.Items.Values
            .Where(i => i.ChangeSeq > since && (!i.Deleted || since > 0))
            .OrderBy(i => Depth(drive, i)).ThenBy(i => i.ChangeSeq)
            .Select(i => i.Deleted
                ? new JsonObject
                {
                    ["id"] = i.Id,
                    ["name"] = i.Name,
                    ["deleted"] = new JsonObject { ["state"] = "deleted" },
                    // A deleted file keeps its file facet, a deleted folder its folder facet.
                    [i.IsFolder ? "folder" : "file"] = new JsonObject(),
                    ["parentReference"] = new JsonObject { ["driveId"] = drive.Id, ["driveType"] = drive.DriveType, ["id"] = i.ParentId },
                }
                : Item(r, drive, i))
            .ToList();
        var page = r.Page(items, "Collection(driveItem)", defaultPageSize: 200);
        if (page["@odata.nextLink"] == null)
        {
            var next = TokenService.Base64Url(Encoding.UTF8.GetBytes($"{r.Store.Epoch}:{drive.Id}:{drive.Seq}"));
            page["@odata.deltaLink"] = $"https://graph.microsoft.com{r.Http.Request.Path}?token={next}";
        }

        return r.Json(page);
    }

    private static int Depth(DriveEntry drive, DriveItemEntry item)
    {
        var depth = 0;
        for (var id = item.ParentId; id != null && drive.Items.TryGetValue(id, out var parent); id = parent.ParentId)
        {
            depth++;
        }

        return depth;
    }

    private static bool IsBelow(DriveEntry drive, DriveItemEntry item, string ancestorId)
    {
        for (var id = item.ParentId; id != null && drive.Items.TryGetValue(id, out var parent); id = parent.ParentId)
        {
            if (id == ancestorId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>"/a/b" of an item below the root ("/" for the root).</summary>
    public static string PathOf(DriveEntry drive, DriveItemEntry item)
    {
        var names = new List<string>();
        for (var current = item; current != null && current.Id != drive.RootId; current = drive.Items.GetValueOrDefault(current.ParentId))
        {
            names.Insert(0, current.Name);
        }

        return "/" + string.Join("/", names);
    }

    /// <summary>
    /// The tempauth holds no time: it is an HMAC of the drive, the item and its version, so a
    /// download URL stays valid until the item's content is replaced and Version grows. Graph's
    /// download URLs lapse after a short time.
    /// </summary>
    private static string TempAuth(TenantStore store, string driveId, DriveItemEntry item) =>
        TokenService.Base64Url(HMACSHA256.HashData(store.SigningKey, Encoding.UTF8.GetBytes($"download:{driveId}:{item.Id}:{item.Version}")));
}
