// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// The tenant the stand-in answers from, loaded from the JSON file named at start (format: sample-tenant.json), and
// changed in memory by what restores write. Endpoint files lock Gate while they read or change it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace M365.Store;

public sealed class TenantStore
{
    public object Gate { get; } = new();

    /// <summary>Changes on each start, so sync states and delta links of an earlier run are refused.</summary>
    public string Epoch { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

    public string TenantId { get; private set; }
    public string InitialDomain { get; private set; }
    /// <summary>The SharePoint name: {name}.sharepoint.com, {name}-admin..., {name}-my...</summary>
    public string SharePointName { get; private set; }
    public string DisplayName { get; private set; }
    public DateTimeOffset Created { get; private set; }
    public int GraphPageSize { get; private set; } = 100;
    /// <summary>When above 0, every n-th EWS request is answered ErrorServerBusy (to test back-off).</summary>
    public int EwsBusyEvery { get; private set; }
    public byte[] SigningKey { get; private set; }

    public List<AppRegistration> Apps { get; } = new();
    public List<UserEntry> Users { get; } = new();
    public List<GroupEntry> Groups { get; } = new();
    /// <summary>The directory's deleted items: deleted groups, which can be restored.</summary>
    public List<GroupEntry> DeletedGroups { get; } = new();
    public List<SiteEntry> Sites { get; } = new();
    /// <summary>Site collections deleted through the tenant's administration, until they are restored.</summary>
    public List<SiteEntry> RecycledSites { get; } = new();
    public List<ChatEntry> Chats { get; } = new();

    public string SharePointHost => $"{SharePointName}.sharepoint.com";
    public string SharePointAdminHost => $"{SharePointName}-admin.sharepoint.com";
    public string SharePointMyHost => $"{SharePointName}-my.sharepoint.com";

    public IEnumerable<TeamEntry> Teams => Groups.Where(g => g.Team != null).Select(g => g.Team);

    public IEnumerable<DriveEntry> Drives =>
        Users.Where(u => u.Drive != null).Select(u => u.Drive).Concat(Sites.SelectMany(s => s.Drives));

    public UserEntry FindUser(string idOrName) => idOrName == null ? null : Users.FirstOrDefault(u => u.Matches(idOrName));

    public DriveEntry FindDrive(string id) => Drives.FirstOrDefault(d => d.Id == id);

    /// <summary>By its Graph id, its site collection id ("host,id" or the id alone), or, for the root site, the host name.</summary>
    public SiteEntry FindSite(string id) =>
        Sites.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(s.SiteCollectionId.ToString(), id, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals($"{s.HostName},{s.SiteCollectionId}", id, StringComparison.OrdinalIgnoreCase)
                                  || (s.Name.Length == 0 && string.Equals(s.HostName, id, StringComparison.OrdinalIgnoreCase)));

    public GroupEntry FindGroup(string id) => Groups.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a name in a token request or a path names this tenant (its id or one of its domains).</summary>
    public bool IsTenant(string idOrDomain) =>
        string.Equals(idOrDomain, TenantId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(idOrDomain, InitialDomain, StringComparison.OrdinalIgnoreCase);

    // ---- Loading ----

    public static TenantStore Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        })?.AsObject() ?? throw new InvalidDataException($"{path}: not a JSON object");
        var store = new TenantStore();
        new Loader(store).Load(root);
        return store;
    }

    /// <summary>
    /// A new site collection on the SharePoint host, as the tenant's administration makes it: one web with an empty
    /// Documents library and no pages.
    /// </summary>
    public SiteEntry CreateSite(string name, string displayName, string template, string ownerUserId, string groupId = null)
    {
        var site = new Loader(this).LoadSite(new JsonObject
        {
            ["name"] = name, ["displayName"] = displayName, ["template"] = template, ["created"] = DateTimeOffset.UtcNow.ToString("o"),
        }, groupId);
        site.OwnerUserId = ownerUserId;
        return site;
    }

    /// <summary>A new, empty document library of the site (with its drive).</summary>
    public ListEntry CreateLibrary(SiteEntry site, string name) =>
        new Loader(this).LoadLibrary(site, new JsonObject { ["name"] = name }, null);

    private sealed class Loader(TenantStore store)
    {
        // The loading takes the tenant's own time; what is made later, the time it is made.
        private DateTimeOffset _now = DateTimeOffset.UtcNow;

        public void Load(JsonObject root)
        {
            store.TenantId = Required(root, "tenantId");
            store.InitialDomain = Required(root, "initialDomain");
            store.SharePointName = (string)root["sharePointName"] ?? store.InitialDomain.Split('.')[0];
            store.DisplayName = (string)root["displayName"] ?? store.SharePointName;
            // Without a "created" value the tenant gets a fixed default creation time rather than
            // a real one, and everything the file leaves undated is stamped 30 days after it, so
            // loading the same file twice gives the same times.
            store.Created = Date(root["created"]) ?? new DateTimeOffset(2021, 3, 1, 9, 0, 0, TimeSpan.Zero);
            _now = store.Created.AddDays(30);
            var settings = root["settings"]?.AsObject();
            // One page size is used for every Graph collection here, while Graph's default page
            // sizes differ from one resource to another.
            store.GraphPageSize = (int?)settings?["graphPageSize"] ?? 100;
            store.EwsBusyEvery = (int?)settings?["ewsBusyEvery"] ?? 0;
            // Unlike the rotating keys Microsoft's identity platform publishes, this key is a
            // SHA-256 hash of the tenant id and the optional signingKey setting, so it is the same
            // on every load of the same file.
            store.SigningKey = SHA256.HashData(Encoding.UTF8.GetBytes($"m365-stand-in:{store.TenantId}:{(string)settings?["signingKey"]}"));

            foreach (var app in Array(root, "apps"))
            {
                store.Apps.Add(new AppRegistration
                {
                    ClientId = Required(app, "clientId"),
                    DisplayName = (string)app["displayName"] ?? "app",
                    Secret = (string)app["secret"],
                    SecretExpires = Date(app["secretExpires"]),
                    CertificatesPem = Array(app, "certificates").Select(c => c.GetValue<string>()).ToList(),
                    Roles = Array(app, "roles").Select(c => c.GetValue<string>()).ToList(),
                    ServicePrincipalId = Ids.Guid("sp:" + (string)app["clientId"]).ToString(),
                });
            }

            foreach (var user in Array(root, "users"))
            {
                LoadUser(user.AsObject());
            }

            foreach (var site in Array(root, "sites"))
            {
                LoadSite(site.AsObject(), null);
            }

            if (!store.Sites.Any(s => s.Name.Length == 0))
            {
                LoadSite(new JsonObject { ["name"] = "", ["displayName"] = "Communication site" }, null);
            }

            foreach (var group in Array(root, "groups"))
            {
                LoadGroup(group.AsObject());
            }

            foreach (var chat in Array(root, "chats"))
            {
                LoadChat(chat.AsObject());
            }
        }

        private void LoadUser(JsonObject spec)
        {
            var upn = Required(spec, "userPrincipalName");
            var user = new UserEntry
            {
                Id = (string)spec["id"] ?? Ids.Guid("user:" + upn).ToString(),
                UserPrincipalName = upn,
                Mail = (string)spec["mail"],
                DisplayName = (string)spec["displayName"] ?? upn,
                Extra = Extra(spec, "id", "userPrincipalName", "mail", "displayName", "mailbox", "drive"),
            };
            store.Users.Add(user);

            // A user with a mail address has a mailbox unless "mailbox": false.
            var noMailbox = spec["mailbox"] is JsonValue flag && flag.TryGetValue<bool>(out var enabled) && !enabled;
            if (spec["mailbox"] is JsonObject || (user.Mail != null && !noMailbox))
            {
                user.Mailbox = new Mailbox(user, store.Epoch);
                LoadMailbox(user, spec["mailbox"] as JsonObject ?? new JsonObject());
            }

            if (spec["drive"] is JsonObject drive)
            {
                var host = store.SharePointMyHost;
                var personal = upn.Replace('@', '_').Replace('.', '_');
                // The drive is the library of the user's personal site (on the -my host).
                user.Drive = NewDrive($"user:{user.Id}", (string)drive["name"] ?? "OneDrive", "business",
                    $"https://{host}/personal/{personal}/Documents", user.Id,
                    $"{host},{Ids.Guid("personal:" + user.Id)},{Ids.Guid("personal-web:" + user.Id)}", Guid.Empty);
                LoadDriveItems(user.Drive, user.Drive.RootId, Array(drive, "items"), user.Id);
            }
        }

        // ---- Mailboxes ----

        private void LoadMailbox(UserEntry user, JsonObject spec)
        {
            var mailbox = user.Mailbox;
            foreach (var folder in Array(spec, "folders"))
            {
                LoadMailFolder(mailbox, mailbox.WellKnown["MsgFolderRoot"], folder.AsObject());
            }

            if (spec["archive"] is JsonObject archive)
            {
                mailbox.EnableArchive();
                foreach (var folder in Array(archive, "folders"))
                {
                    LoadMailFolder(mailbox, mailbox.WellKnown["ArchiveMsgFolderRoot"], folder.AsObject());
                }
            }

            foreach (var calendar in Array(spec, "calendars"))
            {
                var name = (string)calendar["name"];
                var folder = name == null || name == "Calendar"
                    ? mailbox.Folders[mailbox.WellKnown["Calendar"]]
                    : mailbox.CreateFolder(mailbox.WellKnown["Calendar"], name, "IPF.Appointment");
                var n = 0;
                foreach (var ev in Array(calendar, "events"))
                {
                    AddEvent(mailbox, folder, ev.AsObject(), $"{folder.Id}/event/{n++}");
                }
            }

            foreach (var contactFolder in Array(spec, "contactFolders"))
            {
                var name = (string)contactFolder["name"];
                var folder = name == null || name == "Contacts"
                    ? mailbox.Folders[mailbox.WellKnown["Contacts"]]
                    : mailbox.CreateFolder(mailbox.WellKnown["Contacts"], name, (string)contactFolder["folderClass"] ?? "IPF.Contact");
                var n = 0;
                foreach (var contact in Array(contactFolder, "contacts"))
                {
                    var graph = contact.DeepClone().AsObject();
                    mailbox.AddItem(folder.Id, ItemKind.Contact, i =>
                    {
                        i.Graph = graph;
                        i.Subject = (string)graph["displayName"] ?? $"{(string)graph["givenName"]} {(string)graph["surname"]}".Trim();
                        i.Body = (string)graph["personalNotes"] ?? string.Empty;
                        i.BodyType = "Text";
                        i.Created = i.Modified = _now;
                    }, $"{folder.Id}/contact/{n++}", _now);
                }

                foreach (var group in Array(contactFolder, "groups"))
                {
                    mailbox.AddItem(folder.Id, ItemKind.ContactGroup, i =>
                    {
                        i.Subject = Required(group, "displayName");
                        i.Body = (string)group["notes"] ?? string.Empty;
                        i.BodyType = "Text";
                        i.Members = Array(group, "members").Select(m => Recipient(m)).ToList();
                        i.Created = i.Modified = _now;
                    }, $"{folder.Id}/group/{n++}", _now);
                }
            }
        }

        private void LoadMailFolder(Mailbox mailbox, string parentId, JsonObject spec)
        {
            MailFolder folder;
            var wellKnown = (string)spec["wellKnown"];
            if (wellKnown != null)
            {
                folder = mailbox.Folder(wellKnown) ?? throw new InvalidDataException($"unknown well-known folder '{wellKnown}'");
            }
            else
            {
                folder = mailbox.CreateFolder(parentId, Required(spec, "displayName"), (string)spec["folderClass"] ?? "IPF.Note");
            }

            var n = 0;
            foreach (var message in Array(spec, "messages"))
            {
                AddMessage(mailbox, folder, message.AsObject(), $"{folder.Id}/message/{n++}");
            }

            foreach (var child in Array(spec, "folders"))
            {
                LoadMailFolder(mailbox, folder.Id, child.AsObject());
            }
        }

        private void AddMessage(Mailbox mailbox, MailFolder folder, JsonObject spec, string key)
        {
            var kind = Enum.TryParse<ItemKind>((string)spec["type"] ?? "Message", true, out var k) ? k : ItemKind.Message;
            // Received: as given, else the message's Date (of its fields or its MIME), else the tenant's "now".
            var given = Date(spec["received"]) ?? Date(spec["date"]);
            var received = given ?? _now;
            byte[] mime;
            if (spec["mime"] != null)
            {
                mime = Encoding.UTF8.GetBytes(Text(spec["mime"]).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }
            else
            {
                var attachments = Array(spec, "attachments").Select(a => ((string)a["name"], (string)a["contentType"],
                    a["base64"] != null ? Convert.FromBase64String((string)a["base64"]) : Encoding.UTF8.GetBytes(Text(a["text"]) ?? string.Empty)));
                mime = MimeParts.Build(Recipient(spec["from"]), Array(spec, "to").Select(Recipient), Array(spec, "cc").Select(Recipient),
                    (string)spec["subject"], Text(spec["body"]), (bool?)spec["html"] ?? false, Date(spec["date"]) ?? received, attachments,
                    $"{Ids.Guid(key):N}@{store.InitialDomain}");
            }

            mailbox.AddItem(folder.Id, kind, item =>
            {
                item.Sent = received;
                MimeParts.Apply(item, mime);
                item.Received = given ?? item.Sent;
                item.Created = item.Received;
                item.Modified = item.Received;
                item.IsRead = (bool?)spec["isRead"] ?? true;
            }, key, _now);
        }

        private void AddEvent(Mailbox mailbox, MailFolder folder, JsonObject spec, string key)
        {
            var graph = spec.DeepClone().AsObject();
            var attachments = graph["attachments"] as JsonArray;
            graph.Remove("attachments");
            mailbox.AddItem(folder.Id, ItemKind.Event, item =>
            {
                item.Graph = graph;
                item.Subject = (string)graph["subject"] ?? string.Empty;
                item.Body = (string)graph["body"]?["content"] ?? string.Empty;
                item.BodyType = string.Equals((string)graph["body"]?["contentType"], "text", StringComparison.OrdinalIgnoreCase) ? "Text" : "HTML";
                item.Created = item.Modified = _now;
                var n = 0;
                foreach (var a in attachments ?? new JsonArray())
                {
                    item.Attachments.Add(new AttachmentEntry
                    {
                        Id = $"{item.Id}:{n++}",
                        Name = (string)a["name"],
                        ContentType = (string)a["contentType"] ?? "application/octet-stream",
                        Content = a["contentBytes"] != null ? Convert.FromBase64String((string)a["contentBytes"]) : Encoding.UTF8.GetBytes(Text(a["text"]) ?? string.Empty),
                        Modified = _now,
                    });
                }
            }, key, _now);
        }

        // ---- Drives, sites ----

        private DriveEntry NewDrive(string key, string name, string driveType, string webUrl, string ownerUserId, string siteId, Guid listId)
        {
            var drive = new DriveEntry
            {
                Id = Ids.Drive(key),
                Name = name,
                DriveType = driveType,
                WebUrl = webUrl,
                OwnerUserId = ownerUserId,
                SiteId = siteId,
                ListId = listId,
            };
            var root = new DriveItemEntry
            {
                Id = Ids.DriveItem(key + "/root"),
                Name = "root",
                IsFolder = true,
                Created = _now,
                Modified = _now,
                CreatedByUserId = ownerUserId,
                ModifiedByUserId = ownerUserId,
                ChangeSeq = drive.NextSeq(),
            };
            drive.Items[root.Id] = root;
            drive.RootId = root.Id;
            return drive;
        }

        private void LoadDriveItems(DriveEntry drive, string parentId, IEnumerable<JsonNode> specs, string byUserId)
        {
            foreach (var spec in specs)
            {
                var name = Required(spec, "name");
                var isFolder = (bool?)spec["folder"] ?? spec["children"] != null;
                var created = Date(spec["created"]) ?? _now;
                var item = new DriveItemEntry
                {
                    Id = Ids.DriveItem($"{drive.Id}/{parentId}/{name}"),
                    Name = name,
                    ParentId = parentId,
                    IsFolder = isFolder,
                    Content = isFolder ? null : spec["base64"] != null ? Convert.FromBase64String((string)spec["base64"]) : Encoding.UTF8.GetBytes(Text(spec["text"]) ?? string.Empty),
                    ContentType = isFolder ? null : (string)spec["contentType"] ?? ContentTypeOf(name),
                    Created = created,
                    Modified = Date(spec["modified"]) ?? created,
                    CreatedByUserId = byUserId,
                    ModifiedByUserId = byUserId,
                    ChangeSeq = drive.NextSeq(),
                    Extra = Extra(spec.AsObject(), "name", "folder", "children", "text", "base64", "contentType", "created", "modified"),
                };
                drive.Items[item.Id] = item;
                if (isFolder)
                {
                    LoadDriveItems(drive, item.Id, Array(spec, "children"), byUserId);
                }
            }
        }

        public SiteEntry LoadSite(JsonObject spec, string groupId)
        {
            var name = (string)spec["name"] ?? string.Empty;
            var site = new SiteEntry
            {
                HostName = store.SharePointHost,
                Name = name,
                SiteCollectionId = Ids.Guid("site:" + name),
                WebId = Ids.Guid("web:" + name),
                DisplayName = (string)spec["displayName"] ?? name,
                Description = (string)spec["description"] ?? string.Empty,
                Template = (string)spec["template"] ?? (groupId != null ? "GROUP#0" : "SITEPAGEPUBLISHING#0"),
                Created = Date(spec["created"]) ?? _now,
                Modified = Date(spec["created"]) ?? _now,
                GroupId = groupId,
                Extra = Extra(spec, "name", "displayName", "description", "template", "created", "lists", "libraries", "pages"),
            };
            store.Sites.Add(site);
            // Whoever comes first in the file's users is recorded as the creator of every library
            // file, list item and page loaded for the site, whoever made them; with no users this
            // is null.
            var owner = store.Users.FirstOrDefault()?.Id;

            var libraries = Array(spec, "libraries").ToList();
            if (!libraries.Any())
            {
                libraries.Add(new JsonObject { ["name"] = "Documents" });
            }

            foreach (var library in libraries)
            {
                LoadLibrary(site, library, owner);
            }

            foreach (var listSpec in Array(spec, "lists"))
            {
                var displayName = Required(listSpec, "displayName");
                var list = new ListEntry
                {
                    Id = Ids.Guid($"list:{name}/{displayName}"),
                    DisplayName = displayName,
                    Name = ((string)listSpec["name"]) ?? displayName.Replace(" ", string.Empty),
                    Template = (string)listSpec["template"] ?? "genericList",
                    Description = (string)listSpec["description"] ?? string.Empty,
                    Created = site.Created,
                    Modified = site.Created,
                    Columns = listSpec["columns"]?.DeepClone() as JsonArray ?? new JsonArray(),
                };
                foreach (var itemSpec in Array(listSpec, "items"))
                {
                    var item = new ListItemEntry
                    {
                        Id = list.NextItemId++,
                        Fields = itemSpec["fields"]?.DeepClone().AsObject() ?? new JsonObject(),
                        Created = Date(itemSpec["created"]) ?? site.Created,
                        Modified = Date(itemSpec["created"]) ?? site.Created,
                        CreatedByUserId = owner,
                        ModifiedByUserId = owner,
                        ChangeSeq = ++list.Seq,
                    };
                    // Attachments of a list item: {"name", "text" or "base64"}.
                    foreach (var a in Array(itemSpec, "attachments"))
                    {
                        item.Attachments.Add(new AttachmentEntry
                        {
                            Id = $"{item.Id}:{item.Attachments.Count}",
                            Name = Required(a, "name"),
                            ContentType = ContentTypeOf(Required(a, "name")),
                            Content = a["base64"] != null ? Convert.FromBase64String((string)a["base64"]) : Encoding.UTF8.GetBytes(Text(a["text"]) ?? string.Empty),
                            Modified = item.Created,
                        });
                    }

                    list.Items.Add(item);
                }

                site.Lists.Add(list);
            }

            foreach (var page in Array(spec, "pages"))
            {
                site.Pages.Add(new PageEntry
                {
                    Id = Ids.Guid($"page:{name}/{(string)page["name"]}"),
                    Name = Required(page, "name"),
                    Title = (string)page["title"] ?? Path.GetFileNameWithoutExtension((string)page["name"]),
                    Html = Text(page["html"]) ?? string.Empty,
                    Layout = (string)page["layout"] ?? "Article",
                    Created = site.Created,
                    Modified = site.Created,
                    CreatedByUserId = owner,
                });
            }

            return site;
        }

        public ListEntry LoadLibrary(SiteEntry site, JsonNode library, string owner)
        {
            var libraryName = Required(library, "name");
            var urlName = libraryName == "Documents" ? "Shared Documents" : libraryName;
            var list = new ListEntry
            {
                Id = Ids.Guid($"list:{site.Name}/{libraryName}"),
                DisplayName = libraryName,
                Name = urlName,
                Template = "documentLibrary",
                Created = site.Created,
                Modified = site.Created,
            };
            var drive = NewDrive($"site:{site.Name}/{libraryName}", libraryName, "documentLibrary", $"{site.WebUrl}/{Uri.EscapeDataString(urlName).Replace("%20", "%20")}",
                null, site.Id, list.Id);
            list.DriveId = drive.Id;
            LoadDriveItems(drive, drive.RootId, Array(library, "items"), owner);
            foreach (var item in drive.Items.Values.Where(i => i.Id != drive.RootId).OrderBy(i => i.ChangeSeq))
            {
                item.ListItemId = list.NextItemId++;
            }

            site.Lists.Add(list);
            site.Drives.Add(drive);
            return list;
        }

        // ---- Groups, teams, chats ----

        private void LoadGroup(JsonObject spec)
        {
            var nickname = Required(spec, "mailNickname");
            var group = new GroupEntry
            {
                Id = (string)spec["id"] ?? Ids.Guid("group:" + nickname).ToString(),
                DisplayName = (string)spec["displayName"] ?? nickname,
                Description = (string)spec["description"] ?? string.Empty,
                MailNickname = nickname,
                Mail = (string)spec["mail"] ?? $"{nickname}@{store.InitialDomain}",
                Visibility = (string)spec["visibility"] ?? "Private",
                Created = Date(spec["created"]) ?? _now,
                Extra = Extra(spec, "id", "displayName", "description", "mailNickname", "mail", "visibility", "created", "members", "owners", "team", "site"),
            };
            group.MemberIds.AddRange(Array(spec, "members").Select(m => UserId((string)m)));
            group.OwnerIds.AddRange(Array(spec, "owners").Select(m => UserId((string)m)));
            store.Groups.Add(group);

            var siteSpec = spec["site"] as JsonObject ?? new JsonObject { ["name"] = nickname, ["displayName"] = group.DisplayName };
            group.SiteId = LoadSite(siteSpec, group.Id).Id;

            if (spec["team"] is JsonObject teamSpec)
            {
                var team = new TeamEntry { Id = group.Id, Group = group, InternalId = Ids.Thread("team:" + group.Id, "thread.tacv2") };
                var channels = Array(teamSpec, "channels").ToList();
                if (!channels.Any(c => (string)c["displayName"] == "General"))
                {
                    channels.Insert(0, new JsonObject { ["displayName"] = "General" });
                }

                foreach (var channelSpec in channels)
                {
                    var displayName = Required(channelSpec, "displayName");
                    var channel = new ChannelEntry
                    {
                        Id = displayName == "General" ? team.InternalId : Ids.Thread($"channel:{group.Id}/{displayName}", "thread.tacv2"),
                        DisplayName = displayName,
                        Description = (string)channelSpec["description"] ?? string.Empty,
                        MembershipType = (string)channelSpec["membershipType"] ?? "standard",
                        Created = group.Created,
                    };
                    channel.MemberIds.AddRange(Array(channelSpec, "members").Select(m => UserId((string)m)));
                    LoadChatMessages(channel.Messages, Array(channelSpec, "messages"), channel.Id, null, $"teams/{group.Id}/channels/{channel.Id}");
                    // A tab: {"displayName", "teamsApp": {"id", "displayName"}, "configuration": {...}}.
                    foreach (var tab in Array(channelSpec, "tabs"))
                    {
                        var graphTab = tab.DeepClone().AsObject();
                        graphTab["id"] = Ids.Guid($"tab:{channel.Id}/{Required(tab, "displayName")}").ToString();
                        graphTab["webUrl"] ??= (string)tab["configuration"]?["websiteUrl"];
                        channel.Tabs.Add(graphTab);
                    }

                    team.Channels.Add(channel);
                }

                group.Team = team;
            }
        }

        private void LoadChat(JsonObject spec)
        {
            var members = Array(spec, "members").Select(m => UserId((string)m)).ToList();
            var chatType = (string)spec["chatType"] ?? (members.Count == 2 ? "oneOnOne" : "group");
            var id = (string)spec["id"] ?? (chatType == "oneOnOne"
                ? "19:" + string.Join("_", members.OrderBy(m => m)) + "@unq.gbl.spaces"
                : Ids.Thread("chat:" + string.Join(",", members) + (string)spec["topic"], "thread.v2"));
            var chat = new ChatEntry
            {
                Id = id,
                ChatType = chatType,
                Topic = (string)spec["topic"],
                Created = Date(spec["created"]) ?? _now,
                LastUpdated = Date(spec["created"]) ?? _now,
            };
            chat.MemberIds.AddRange(members);
            LoadChatMessages(chat.Messages, Array(spec, "messages"), chat.Id, null, $"chats/{chat.Id}");
            if (chat.Messages.Count > 0)
            {
                chat.LastUpdated = chat.Messages.Max(m => m.Created);
            }

            store.Chats.Add(chat);
        }

        /// <summary>
        /// A message's hostedContents ({"id", "contentType", "base64"}) are the images its body names as
        /// "hostedContents/{id}/$value", which become their Graph URLs under the thread (threadPath).
        /// </summary>
        private void LoadChatMessages(List<ChatMessageEntry> into, IEnumerable<JsonNode> specs, string threadId, string replyToId, string threadPath)
        {
            var n = 0;
            foreach (var spec in specs)
            {
                var created = Date(spec["created"]) ?? _now.AddMinutes(into.Count + n);
                var message = new ChatMessageEntry
                {
                    Id = (created.ToUnixTimeMilliseconds() + n++).ToString(CultureInfo.InvariantCulture),
                    ReplyToId = replyToId,
                    FromUserId = UserId((string)spec["from"]),
                    ContentType = (string)spec["contentType"] ?? "html",
                    Content = Text(spec["body"]) ?? string.Empty,
                    Subject = (string)spec["subject"],
                    Created = created,
                    Modified = created,
                    Attachments = spec["attachments"]?.DeepClone() as JsonArray ?? new JsonArray(),
                };
                LoadChatMessages(message.Replies, Array(spec, "replies"), threadId, message.Id, threadPath);
                var messagePath = replyToId == null ? $"{threadPath}/messages/{message.Id}" : $"{threadPath}/messages/{replyToId}/replies/{message.Id}";
                message.Content = message.Content.Replace("src=\"hostedContents/", $"src=\"https://graph.microsoft.com/v1.0/{messagePath}/hostedContents/");
                foreach (var hosted in Array(spec, "hostedContents"))
                {
                    message.HostedContents[Required(hosted, "id")] = ((string)hosted["contentType"] ?? "image/png", Convert.FromBase64String(Required(hosted, "base64")));
                }

                into.Add(message);
            }
        }

        // ---- Helpers ----

        private string UserId(string idOrName) =>
            store.FindUser(idOrName)?.Id ?? throw new InvalidDataException($"unknown user '{idOrName}'");

        private static IEnumerable<JsonNode> Array(JsonNode node, string name) =>
            node?[name] is JsonArray array ? array.Where(n => n != null) : Enumerable.Empty<JsonNode>();

        private static string Required(JsonNode node, string name) =>
            (string)node?[name] ?? throw new InvalidDataException($"'{name}' is required in {node?.ToJsonString()}");

        /// <summary>Text given as one string, or as an array of lines.</summary>
        private static string Text(JsonNode node) => node switch
        {
            null => null,
            JsonArray lines => string.Join("\n", lines.Select(l => (string)l)),
            _ => (string)node,
        };

        private static DateTimeOffset? Date(JsonNode node) =>
            node == null ? null : DateTimeOffset.Parse((string)node, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

        private static Recipient Recipient(JsonNode node) => node switch
        {
            null => null,
            JsonObject o => new Recipient((string)o["name"], (string)o["address"]),
            _ when MimeKit.MailboxAddress.TryParse((string)node, out var parsed) => new Recipient(string.IsNullOrEmpty(parsed.Name) ? null : parsed.Name, parsed.Address),
            _ => new Recipient(null, (string)node),
        };

        private static JsonObject Extra(JsonObject spec, params string[] known)
        {
            var extra = new JsonObject();
            foreach (var (key, value) in spec)
            {
                if (!known.Contains(key))
                {
                    extra[key] = value?.DeepClone();
                }
            }

            return extra;
        }

        private static string ContentTypeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".txt" => "text/plain",
            ".html" or ".htm" => "text/html",
            ".json" => "application/json",
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            _ => "application/octet-stream",
        };
    }
}
