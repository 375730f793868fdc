// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: the teams of the tenant file. A team (get), its members (owners carry the role "owner"), its channels
// (allChannels, channels, get), a channel's files folder (the folder of the channel's name in the team site's default
// library, made when first asked for), members and tabs ($expand=teamsApp); a channel's messages (list, get, post) with their replies (list, get,
// post), the images they show (hostedContents/{id}/$value) and their changes (messages/delta: the top-level messages whose thread changed after the $deltatoken, the time
// of the last change seen in Unix milliseconds). Reading messages needs the app role ChannelMessage.Read.All (the
// protected API), else 403. What a restore makes: a team (its group, site and General channel; an asynchronous operation
// that the Location header names, done at once), channels (a private one with its members), members and tabs; and what
// a person changes before it: a channel, a member or a tab deleted, a tab renamed.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using M365.Store;

namespace M365.Endpoints;

/// <summary>
/// Serves the Teams calls of Graph from the in-memory TenantStore. Each handler resolves the team,
/// and for channel routes the channel, from the route under the store's Gate lock through WithTeam
/// or WithChannel. WithMessages first checks the caller's app roles. The JSON of teams, channels,
/// members and messages comes from Team, Channel, Member and Message, and Message builds on
/// GraphChatEndpoints.Message.
/// </summary>
public static class GraphTeamsEndpoints
{
    public static void MapGraphTeams(this GraphRouter graph)
    {
        MapRestore(graph);
        graph.Get("teams/{team}", r => WithTeam(r, t => r.Json(r.Select(Team(r.Store, t)))));

        graph.Get("teams/{team}/members", r => WithTeam(r, t =>
            r.Json(r.Page(t.Group.MemberIds.Union(t.Group.OwnerIds).Select(u => Member(r.Store, t.Group, $"team:{t.Id}", u)).ToList(), $"teams('{t.Id}')/members"))));

        graph.Get("teams/{team}/allChannels", r => WithTeam(r, t => r.Json(r.Page(t.Channels.Select(c => Channel(r.Store, t, c)).ToList(), $"teams('{t.Id}')/allChannels"))));
        // channels returns the same list as allChannels here; in Graph, allChannels also includes
        // the channels that other teams share with this one.
        graph.Get("teams/{team}/channels", r => WithTeam(r, t => r.Json(r.Page(t.Channels.Select(c => Channel(r.Store, t, c)).ToList(), $"teams('{t.Id}')/channels"))));
        graph.Get("teams/{team}/channels/{channel}", r => WithChannel(r, (t, c) => r.Json(r.Select(Channel(r.Store, t, c)))));

        // The folder of the channel's name in the team site's library, made when first asked for (as SharePoint provisions it).
        graph.Get("teams/{team}/channels/{channel}/filesFolder", r => WithChannel(r, (t, c) =>
        {
            var drive = r.Store.FindSite(t.Group.SiteId)?.Drives.FirstOrDefault()
                        ?? throw new GraphException(404, "itemNotFound", "The files folder of the channel is not provisioned.");
            var folder = drive.Children(drive.RootId).FirstOrDefault(i => i.IsFolder && string.Equals(i.Name, c.DisplayName, StringComparison.OrdinalIgnoreCase))
                         ?? GraphDriveEndpoints.AddFolder(r.Store, drive, drive.Items[drive.RootId], c.DisplayName);
            return r.Json(GraphDriveEndpoints.Item(r, drive, folder));
        }));

        graph.Get("teams/{team}/channels/{channel}/members", r => WithChannel(r, (t, c) =>
        {
            // A standard channel has the team's members; a private one its own (its first one the owner).
            var members = c.MembershipType == "standard"
                ? t.Group.MemberIds.Union(t.Group.OwnerIds).Select(u => Member(r.Store, t.Group, $"channel:{c.Id}", u))
                : c.MemberIds.Select((u, n) => Member(r.Store, null, $"channel:{c.Id}", u, n == 0));
            return r.Json(r.Page(members.ToList(), $"teams('{t.Id}')/channels('{c.Id}')/members"));
        }));

        graph.Get("teams/{team}/channels/{channel}/tabs", r => WithChannel(r, (t, c) =>
        {
            var expand = (r.Query("expand") ?? string.Empty).Contains("teamsApp", StringComparison.OrdinalIgnoreCase);
            var tabs = c.Tabs.Select(tab =>
            {
                var result = (JsonObject)tab.DeepClone();
                if (!expand)
                {
                    result.Remove("teamsApp");
                }

                return result;
            }).ToList();
            return r.Json(r.Page(tabs, $"teams('{t.Id}')/channels('{c.Id}')/tabs"));
        }));

        graph.Get("teams/{team}/channels/{channel}/messages", r => WithMessages(r, (t, c) =>
            r.Json(r.Page(c.Messages.Select(m => Message(r.Store, t, c, m)).ToList(), $"teams('{t.Id}')/channels('{c.Id}')/messages"))));

        graph.Get("teams/{team}/channels/{channel}/messages/delta", r => WithMessages(r, (t, c) => Delta(r, t, c)));

        graph.Get("teams/{team}/channels/{channel}/messages/{message}", r => WithMessages(r, (t, c) =>
            r.Json(r.Select(Message(r.Store, t, c, MessageOf(c.Messages, r["message"]))))));

        graph.Get("teams/{team}/channels/{channel}/messages/{message}/replies", r => WithMessages(r, (t, c) =>
        {
            var message = MessageOf(c.Messages, r["message"]);
            return r.Json(r.Page(message.Replies.Select(m => Message(r.Store, t, c, m)).ToList(),
                $"teams('{t.Id}')/channels('{c.Id}')/messages('{message.Id}')/replies"));
        }));

        graph.Get("teams/{team}/channels/{channel}/messages/{message}/replies/{reply}", r => WithMessages(r, (t, c) =>
            r.Json(r.Select(Message(r.Store, t, c, MessageOf(MessageOf(c.Messages, r["message"]).Replies, r["reply"]))))));

        graph.Get("teams/{team}/channels/{channel}/messages/{message}/hostedContents/{hosted}/$value", r => WithMessages(r, (_, c) =>
            HostedContent(r, MessageOf(c.Messages, r["message"]))));
        graph.Get("teams/{team}/channels/{channel}/messages/{message}/replies/{reply}/hostedContents/{hosted}/$value", r => WithMessages(r, (_, c) =>
            HostedContent(r, MessageOf(MessageOf(c.Messages, r["message"]).Replies, r["reply"]))));

        graph.Post("teams/{team}/channels/{channel}/messages", r => PostMessage(r, (c, _) => (c.Messages, null)));
        graph.Post("teams/{team}/channels/{channel}/messages/{message}/replies", r => PostMessage(r, (c, id) =>
        {
            var message = MessageOf(c.Messages, id);
            return (message.Replies, message);
        }));
    }

    private static void MapRestore(GraphRouter graph)
    {
        graph.Post("teams", CreateTeam);
        graph.Get("teams/{team}/operations/{operation}", r => WithTeam(r, t => t.Operations.Contains(r["operation"])
            ? r.Json(new JsonObject
            {
                ["id"] = r["operation"], ["operationType"] = "createTeam", ["status"] = "succeeded", ["attemptsCount"] = 1,
                ["targetResourceId"] = t.Id, ["targetResourceLocation"] = $"/teams('{t.Id}')",
            })
            : throw new GraphException(404, "NotFound", $"Operation '{r["operation"]}' not found.")));

        graph.Post("teams/{team}/channels", async r =>
        {
            var body = await r.BodyAsync();
            await WithTeam(r, t =>
            {
                var displayName = (string)body["displayName"] ?? throw new GraphException(400, "BadRequest", "A channel needs its displayName.");
                if (t.Channels.Any(c => string.Equals(c.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new GraphException(400, "NameAlreadyExists", "Channel name already existed, please use other name.");
                }

                var channel = new ChannelEntry
                {
                    Id = Ids.Thread($"channel:{t.Id}/{Guid.NewGuid()}", "thread.tacv2"),
                    DisplayName = displayName,
                    Description = (string)body["description"] ?? string.Empty,
                    MembershipType = (string)body["membershipType"] ?? "standard",
                    Created = DateTimeOffset.UtcNow,
                };
                channel.MemberIds.AddRange((body["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(m => GraphChatEndpoints.BoundUser(r.Store, m)));
                t.Channels.Add(channel);
                return r.Json(Channel(r.Store, t, channel), 201);
            });
        });
        graph.Delete("teams/{team}/channels/{channel}", r => WithChannel(r, (t, c) =>
        {
            t.Channels.Remove(c);
            return r.NoContent();
        }));

        // A member of the user bound; the role "owner" makes an owner.
        graph.Post("teams/{team}/members", async r =>
        {
            var body = await r.BodyAsync();
            await WithTeam(r, t =>
            {
                var userId = GraphChatEndpoints.BoundUser(r.Store, body);
                var into = (body["roles"] as JsonArray)?.Any(role => (string)role == "owner") == true ? t.Group.OwnerIds : t.Group.MemberIds;
                if (!into.Contains(userId))
                {
                    into.Add(userId);
                }

                return r.Json(Member(r.Store, t.Group, $"team:{t.Id}", userId), 201);
            });
        });
        graph.Delete("teams/{team}/members/{member}", r => WithTeam(r, t =>
        {
            var userId = t.Group.MemberIds.Union(t.Group.OwnerIds).FirstOrDefault(u => (string)Member(r.Store, t.Group, $"team:{t.Id}", u)["id"] == r["member"])
                         ?? throw new GraphException(404, "NotFound", $"Member '{r["member"]}' not found.");
            t.Group.MemberIds.Remove(userId);
            t.Group.OwnerIds.Remove(userId);
            return r.NoContent();
        }));

        // A tab of the app bound (its name as the tenant's tabs of that app give it).
        graph.Post("teams/{team}/channels/{channel}/tabs", async r =>
        {
            var body = await r.BodyAsync();
            await WithChannel(r, (t, c) =>
            {
                // The app is not checked for being installed in the team, as Graph requires; an
                // unknown app id just gives a teamsApp that carries only that id.
                var appId = Regex.Match((string)body["teamsApp@odata.bind"] ?? string.Empty, @"teamsApps/([^/]+)$").Groups[1].Value;
                var app = r.Store.Teams.SelectMany(team => team.Channels).SelectMany(channel => channel.Tabs)
                    .Select(tab => tab["teamsApp"]).FirstOrDefault(a => (string)a?["id"] == appId)?.DeepClone() ?? new JsonObject { ["id"] = appId };
                var tab = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["displayName"] = (string)body["displayName"],
                    ["webUrl"] = (string)body["configuration"]?["websiteUrl"],
                    ["configuration"] = body["configuration"]?.DeepClone(),
                    ["teamsApp"] = app,
                };
                c.Tabs.Add(tab);
                return r.Json(tab, 201);
            });
        });
        graph.Delete("teams/{team}/channels/{channel}/tabs/{tab}", r => WithChannel(r, (_, c) =>
        {
            c.Tabs.Remove(c.Tabs.FirstOrDefault(t => (string)t["id"] == r["tab"]) ?? throw new GraphException(404, "NotFound", $"Tab '{r["tab"]}' not found."));
            return r.NoContent();
        }));
        graph.Patch("teams/{team}/channels/{channel}/tabs/{tab}", async r =>
        {
            var body = await r.BodyAsync();
            await WithChannel(r, (_, c) =>
            {
                var tab = c.Tabs.FirstOrDefault(t => (string)t["id"] == r["tab"]) ?? throw new GraphException(404, "NotFound", $"Tab '{r["tab"]}' not found.");
                // Only displayName is changed and any configuration in the body is ignored, while
                // Graph also updates a tab's configuration.
                tab["displayName"] = (string)body["displayName"] ?? (string)tab["displayName"];
                return r.Json(tab.DeepClone());
            });
        });
    }

    /// <summary>
    /// A new team of the standard template: its group (of the members bound, the owners with the role "owner"), the
    /// group's site and the General channel; answered 202 with the operation in the Location header.
    /// </summary>
    private static async Task CreateTeam(GraphRequest r)
    {
        var body = await r.BodyAsync();
        lock (r.Store.Gate)
        {
            var store = r.Store;
            var displayName = (string)body["displayName"] ?? throw new GraphException(400, "BadRequest", "A team needs its displayName.");
            // The group's name from the team's, numbered when taken (also by a deleted group or its site).
            var name = new string(displayName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            var nickname = name;
            for (var n = 2; store.Groups.Concat(store.DeletedGroups).Any(g => g.MailNickname == nickname) || store.Sites.Any(s => s.Name == nickname); n++)
            {
                nickname = $"{name}{n}";
            }

            var group = new GroupEntry
            {
                Id = Guid.NewGuid().ToString(),
                DisplayName = displayName,
                Description = (string)body["description"] ?? string.Empty,
                MailNickname = nickname,
                Mail = $"{nickname}@{store.InitialDomain}",
                Visibility = (string)body["visibility"] ?? "Private",
                Created = DateTimeOffset.UtcNow,
            };
            // Only the group, its site and the General channel are made; channels, installedApps
            // and settings in the body are ignored, while Graph creates them from the body.
            foreach (var member in (body["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var userId = GraphChatEndpoints.BoundUser(store, member);
                group.MemberIds.Add(userId);
                if ((member["roles"] as JsonArray)?.Any(role => (string)role == "owner") == true)
                {
                    group.OwnerIds.Add(userId);
                }
            }

            group.SiteId = store.CreateSite(nickname, displayName, "GROUP#0", group.OwnerIds.FirstOrDefault(), group.Id).Id;
            var team = new TeamEntry { Id = group.Id, Group = group, InternalId = Ids.Thread("team:" + group.Id, "thread.tacv2") };
            team.Channels.Add(new ChannelEntry { Id = team.InternalId, DisplayName = "General", Description = string.Empty, Created = group.Created });
            var operation = Guid.NewGuid().ToString();
            team.Operations.Add(operation);
            group.Team = team;
            store.Groups.Add(group);

            r.Http.Response.Headers.Location = $"/teams('{team.Id}')/operations('{operation}')";
            r.Http.Response.Headers.ContentLocation = $"/teams('{team.Id}')";
            r.Http.Response.StatusCode = 202;
        }
    }

    private static Task WithTeam(GraphRequest r, Func<TeamEntry, Task> action)
    {
        lock (r.Store.Gate)
        {
            return action(TeamOf(r));
        }
    }

    private static Task WithChannel(GraphRequest r, Func<TeamEntry, ChannelEntry, Task> action)
    {
        lock (r.Store.Gate)
        {
            var team = TeamOf(r);
            return action(team, ChannelOf(team, r["channel"]));
        }
    }

    /// <summary>As <see cref="WithChannel"/>, for the protected API of channel messages.</summary>
    private static Task WithMessages(GraphRequest r, Func<TeamEntry, ChannelEntry, Task> action)
    {
        // Only the role ChannelMessage.Read.All lets a call through in this stub; Graph also
        // accepts other permissions, such as ChannelMessage.ReadWrite.
        if (!r.Claims.Roles.Contains("ChannelMessage.Read.All"))
        {
            throw new GraphException(403, "Forbidden", "Missing role permissions on the request. API requires one of 'ChannelMessage.Read.All, ChannelMessage.ReadWrite'.");
        }

        return WithChannel(r, action);
    }

    private static TeamEntry TeamOf(GraphRequest r) =>
        r.Store.Teams.FirstOrDefault(t => string.Equals(t.Id, r["team"], StringComparison.OrdinalIgnoreCase))
        ?? throw new GraphException(404, "NotFound", $"No team found with Group Id {r["team"]}");

    private static ChannelEntry ChannelOf(TeamEntry team, string id) =>
        team.Channels.FirstOrDefault(c => c.Id == id) ?? throw new GraphException(404, "NotFound", $"Channel '{id}' not found in team '{team.Id}'.");

    private static ChatMessageEntry MessageOf(List<ChatMessageEntry> messages, string id) =>
        messages.FirstOrDefault(m => m.Id == id) ?? throw new GraphException(404, "NotFound", $"Message '{id}' not found.");

    private static Task HostedContent(GraphRequest r, ChatMessageEntry message)
    {
        var (contentType, content) = message.HostedContents.TryGetValue(r["hosted"], out var hosted)
            ? hosted
            : throw new GraphException(404, "NotFound", $"No hostedContent with id '{r["hosted"]}' was found.");
        return r.Bytes(content, contentType);
    }

    /// <summary>A new message (or reply) from the body's "from" user, else the signed-in app's first team owner.</summary>
    private static async Task PostMessage(GraphRequest r, Func<ChannelEntry, string, (List<ChatMessageEntry> Into, ChatMessageEntry Parent)> thread)
    {
        var body = await r.BodyAsync();
        // Posting needs only the read role here; Graph lets an application post channel messages
        // only into a team under migration, with Teamwork.Migrate.All.
        await WithMessages(r, (t, c) =>
        {
            var (into, parent) = thread(c, r["message"]);
            var now = DateTimeOffset.UtcNow;
            var all = c.Messages.Concat(c.Messages.SelectMany(m => m.Replies));
            var message = new ChatMessageEntry
            {
                // A Teams message id is the time it was sent, in Unix milliseconds.
                Id = Math.Max(now.ToUnixTimeMilliseconds(), all.Select(m => long.Parse(m.Id, CultureInfo.InvariantCulture) + 1).DefaultIfEmpty().Max())
                    .ToString(CultureInfo.InvariantCulture),
                ReplyToId = parent?.Id,
                FromUserId = r.Store.FindUser((string)body["from"]?["user"]?["id"])?.Id ?? t.Group.OwnerIds.FirstOrDefault(),
                ContentType = (string)body["body"]?["contentType"] ?? "html",
                Content = (string)body["body"]?["content"] ?? string.Empty,
                Subject = (string)body["subject"],
                Created = now,
                Modified = now,
            };
            into.Add(message);
            return r.Json(Message(r.Store, t, c, message), 201);
        });
    }

    /// <summary>
    /// The top-level messages whose thread (the message or a reply) changed after the $deltatoken, all of them without
    /// one, in pages; the last page carries the @odata.deltaLink for the next round.
    /// </summary>
    private static Task Delta(GraphRequest r, TeamEntry team, ChannelEntry channel)
    {
        var token = r.Query("deltatoken");
        long since = -1;
        if (!string.IsNullOrEmpty(token) && !long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out since))
        {
            throw new GraphException(400, "BadRequest", "The $deltatoken is invalid.");
        }

        static long Changed(ChatMessageEntry m) => m.Replies.Select(x => x.Modified).Append(m.Modified).Max().ToUnixTimeMilliseconds();
        var changed = channel.Messages.Where(m => Changed(m) > since).OrderBy(Changed).Select(m => Message(r.Store, team, channel, m)).ToList();
        var page = r.Page(changed, "Collection(chatMessage)");
        if (page["@odata.nextLink"] == null)
        {
            var last = channel.Messages.Select(Changed).DefaultIfEmpty(since).Max();
            page["@odata.deltaLink"] = $"{r.BaseUrl}/teams/{team.Id}/channels/{Uri.EscapeDataString(channel.Id)}/messages/delta?$deltatoken={last.ToString(CultureInfo.InvariantCulture)}";
        }

        return r.Json(page);
    }

    public static JsonObject Team(TenantStore store, TeamEntry team) => new()
    {
        ["id"] = team.Id,
        ["createdDateTime"] = GraphEndpoints.Date(team.Group.Created),
        ["displayName"] = team.Group.DisplayName,
        ["description"] = team.Group.Description,
        ["internalId"] = team.InternalId,
        ["classification"] = null,
        ["specialization"] = "none",
        ["visibility"] = team.Group.Visibility.ToLowerInvariant(),
        ["webUrl"] = $"https://teams.microsoft.com/l/team/{Uri.EscapeDataString(team.InternalId)}/conversations?groupId={team.Id}&tenantId={store.TenantId}",
        ["isArchived"] = team.IsArchived,
        ["memberSettings"] = new JsonObject
        {
            ["allowCreateUpdateChannels"] = true, ["allowCreatePrivateChannels"] = true, ["allowDeleteChannels"] = true,
            ["allowAddRemoveApps"] = true, ["allowCreateUpdateRemoveTabs"] = true, ["allowCreateUpdateRemoveConnectors"] = true,
        },
        ["guestSettings"] = new JsonObject { ["allowCreateUpdateChannels"] = false, ["allowDeleteChannels"] = false },
        ["messagingSettings"] = new JsonObject
        {
            ["allowUserEditMessages"] = true, ["allowUserDeleteMessages"] = true, ["allowOwnerDeleteMessages"] = true,
            ["allowTeamMentions"] = true, ["allowChannelMentions"] = true,
        },
        ["funSettings"] = new JsonObject
        {
            ["allowGiphy"] = true, ["giphyContentRating"] = "moderate", ["allowStickersAndMemes"] = true, ["allowCustomMemes"] = true,
        },
    };

    /// <summary>A member of a team (group given: its owners are owners) or of a private channel.</summary>
    private static JsonObject Member(TenantStore store, GroupEntry group, string of, string userId, bool owner = false)
    {
        var user = store.FindUser(userId);
        return new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.aadUserConversationMember",
            ["id"] = Ids.Guid($"member:{of}/{userId}").ToString(),
            ["roles"] = owner || group?.OwnerIds.Contains(userId) == true ? new JsonArray("owner") : new JsonArray(),
            ["displayName"] = user?.DisplayName,
            ["visibleHistoryStartDateTime"] = "0001-01-01T00:00:00Z",
            ["userId"] = userId,
            ["email"] = user?.Mail,
            ["tenantId"] = store.TenantId,
        };
    }

    private static JsonObject Channel(TenantStore store, TeamEntry team, ChannelEntry channel) => new()
    {
        ["id"] = channel.Id,
        ["createdDateTime"] = GraphEndpoints.Date(channel.Created),
        ["displayName"] = channel.DisplayName,
        ["description"] = channel.Description,
        ["isFavoriteByDefault"] = null,
        ["email"] = string.Empty,
        ["tenantId"] = store.TenantId,
        ["webUrl"] = $"https://teams.microsoft.com/l/channel/{Uri.EscapeDataString(channel.Id)}/{Uri.EscapeDataString(channel.DisplayName)}?groupId={team.Id}&tenantId={store.TenantId}",
        ["membershipType"] = channel.MembershipType,
    };

    private static JsonObject Message(TenantStore store, TeamEntry team, ChannelEntry channel, ChatMessageEntry message)
    {
        var json = GraphChatEndpoints.Message(store, message);
        json["webUrl"] = $"https://teams.microsoft.com/l/message/{Uri.EscapeDataString(channel.Id)}/{message.Id}?groupId={team.Id}&tenantId={store.TenantId}";
        json["channelIdentity"] = new JsonObject { ["teamId"] = team.Id, ["channelId"] = channel.Id };
        return json;
    }
}
