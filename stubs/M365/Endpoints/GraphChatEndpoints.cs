// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: the chats of the tenant file and of restores. A user's chats (list with $filter on chatType, get, $expand of
// members), every message of a user's chats (getAllMessages), a chat's messages by their delta (a $deltatoken is the
// time of the last change seen, in Unix milliseconds), post a message, the images of a message (hostedContents), a
// chat's members (list, add), tabs (list, add); a new chat with its members; delete a chat.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using M365.Store;

namespace M365.Endpoints;

/// <summary>
/// Routes for a tenant's Teams chats, run under the store's Gate lock through WithUser or WithChat,
/// with messages, members and tabs kept on each ChatEntry. Fixed values stand where Graph would
/// report real state: member roles, locale, importance and empty mentions and reactions.
/// </summary>
public static class GraphChatEndpoints
{
    public static void MapGraphChats(this GraphRouter graph)
    {
        graph.Get("users/{user}/chats", r => WithUser(r, u =>
        {
            var filter = Regex.Match(r.Query("filter") ?? string.Empty, @"chatType eq '(\w+)'");
            var chats = UserChats(r.Store, u)
                .Where(c => !filter.Success || string.Equals(c.ChatType, filter.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .Select(c => Chat(r, c)).ToList();
            return r.Json(r.Page(chats, $"users('{u.Id}')/chats"));
        }));

        graph.Get("users/{user}/chats/getAllMessages", r => WithUser(r, u =>
        {
            // No $filter is applied to getAllMessages here, while Graph lets it be narrowed by
            // lastModifiedDateTime.
            var messages = UserChats(r.Store, u).SelectMany(c => c.Messages.Where(m => !m.Deleted).Select(m => (c, m)))
                .OrderBy(x => x.m.Created).Select(x => Message(r.Store, x.c, x.m)).ToList();
            return r.Json(r.Page(messages, "Collection(chatMessage)"));
        }));

        graph.Get("users/{user}/chats/{chat}", r => WithUser(r, u => r.Json(r.Select(Chat(r, ChatOf(r.Store, r["chat"], u))))));
        graph.Get("chats/{chat}", r => WithChat(r, c => r.Json(r.Select(Chat(r, c)))));

        graph.Get("users/{user}/chats/{chat}/messages/delta", r => WithUser(r, u => Delta(r, ChatOf(r.Store, r["chat"], u), $"users/{u.Id}")));
        graph.Get("chats/{chat}/messages/delta", r => WithChat(r, c => Delta(r, c, null)));

        graph.Post("chats/{chat}/messages", async r =>
        {
            var body = await r.BodyAsync();
            await WithChat(r, c =>
            {
                var now = DateTimeOffset.UtcNow;
                // Unlike Graph, which posts as the signed-in user and honours from only for
                // imported messages, the caller plays no part in the sender here.
                var message = new ChatMessageEntry
                {
                    Id = Math.Max(now.ToUnixTimeMilliseconds(), c.Messages.Select(m => long.Parse(m.Id, CultureInfo.InvariantCulture) + 1).DefaultIfEmpty().Max())
                        .ToString(CultureInfo.InvariantCulture),
                    // The sender the body names ("from", as an import gives it), else the chat's first member.
                    FromUserId = r.Store.FindUser((string)body["from"]?["user"]?["id"])?.Id ?? c.MemberIds[0],
                    ContentType = (string)body["body"]?["contentType"] ?? "text",
                    Content = (string)body["body"]?["content"] ?? string.Empty,
                    Subject = (string)body["subject"],
                    Created = now,
                    Modified = now,
                };
                c.Messages.Add(message);
                c.LastUpdated = now;
                return r.Json(Message(r.Store, c, message), 201);
            });
        });

        graph.Get("chats/{chat}/messages/{message}/hostedContents/{hosted}/$value", r => WithChat(r, c =>
        {
            var message = c.Messages.FirstOrDefault(m => m.Id == r["message"]) ?? throw NotFound("message", r["message"]);
            var (contentType, content) = message.HostedContents.TryGetValue(r["hosted"], out var hosted) ? hosted : throw NotFound("hostedContent", r["hosted"]);
            return r.Bytes(content, contentType);
        }));

        graph.Get("chats/{chat}/members", r => WithChat(r, c => r.Json(r.Page(c.MemberIds.Select(m => Member(r.Store, c, m)).ToList(), $"chats('{c.Id}')/members"))));
        graph.Post("chats/{chat}/members", async r =>
        {
            var body = await r.BodyAsync();
            await WithChat(r, c =>
            {
                var userId = BoundUser(r.Store, body);
                if (!c.MemberIds.Contains(userId))
                {
                    c.MemberIds.Add(userId);
                }

                return r.Json(Member(r.Store, c, userId), 201);
            });
        });

        graph.Get("chats/{chat}/tabs", r => WithChat(r, c => r.Json(r.Page(c.Tabs.Select(t => (JsonObject)t.DeepClone()).ToList(), $"chats('{c.Id}')/tabs"))));
        graph.Post("chats/{chat}/tabs", async r =>
        {
            var body = await r.BodyAsync();
            await WithChat(r, c =>
            {
                var tab = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["displayName"] = (string)body["displayName"],
                    ["webUrl"] = (string)body["configuration"]?["websiteUrl"],
                    ["configuration"] = body["configuration"]?.DeepClone(),
                };
                c.Tabs.Add(tab);
                return r.Json(tab, 201);
            });
        });

        // A new chat of the members given (each "user@odata.bind": ".../users('id')").
        graph.Post("chats", async r =>
        {
            var body = await r.BodyAsync();
            JsonObject created;
            lock (r.Store.Gate)
            {
                var members = (body["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(m => BoundUser(r.Store, m)).Distinct().ToList();
                var chatType = (string)body["chatType"] ?? "group";
                if (members.Count < 2 || (chatType == "oneOnOne" && members.Count != 2))
                {
                    throw new GraphException(400, "BadRequest", "A chat needs its members: two for a one-on-one chat, two or more for a group chat.");
                }

                var now = DateTimeOffset.UtcNow;
                // A one-on-one chat for two members who already share one gets a second entry with
                // the same id in this stub; Graph returns the existing chat instead.
                var chat = new ChatEntry
                {
                    Id = chatType == "oneOnOne"
                        ? "19:" + string.Join("_", members.OrderBy(m => m)) + "@unq.gbl.spaces"
                        : Ids.Thread("chat:" + Guid.NewGuid(), "thread.v2"),
                    ChatType = chatType,
                    Topic = (string)body["topic"],
                    Created = now,
                    LastUpdated = now,
                };
                chat.MemberIds.AddRange(members);
                r.Store.Chats.Add(chat);
                created = Chat(r, chat);
            }

            await r.Json(created, 201);
        });

        graph.Delete("chats/{chat}", r => WithChat(r, c =>
        {
            r.Store.Chats.Remove(c);
            return r.NoContent();
        }));
    }

    private static Task WithUser(GraphRequest r, Func<UserEntry, Task> action)
    {
        lock (r.Store.Gate)
        {
            return action(r.Store.FindUser(r["user"]) ?? throw GraphUsersEndpoints.NotFound(r["user"]));
        }
    }

    private static Task WithChat(GraphRequest r, Func<ChatEntry, Task> action)
    {
        lock (r.Store.Gate)
        {
            return action(ChatOf(r.Store, r["chat"], null));
        }
    }

    private static IEnumerable<ChatEntry> UserChats(TenantStore store, UserEntry user) => store.Chats.Where(c => c.MemberIds.Contains(user.Id));

    /// <summary>The chat, of the user's chats when a user is given.</summary>
    private static ChatEntry ChatOf(TenantStore store, string id, UserEntry user) =>
        (user == null ? store.Chats : UserChats(store, user)).FirstOrDefault(c => c.Id == id) ?? throw NotFound("chat", id);

    private static GraphException NotFound(string what, string id) => new(404, "NotFound", $"No {what} with id '{id}' was found.");

    internal static string BoundUser(TenantStore store, JsonObject member)
    {
        var bind = (string)member["user@odata.bind"] ?? string.Empty;
        var id = Regex.Match(bind, @"users(?:\('|/)([^'/)]+)").Groups[1].Value;
        return store.FindUser(id)?.Id ?? throw new GraphException(400, "BadRequest", $"The member '{bind}' is not a user of the tenant.");
    }

    private static JsonObject Chat(GraphRequest r, ChatEntry chat)
    {
        var result = new JsonObject
        {
            ["id"] = chat.Id,
            ["topic"] = chat.Topic,
            ["createdDateTime"] = GraphEndpoints.Date(chat.Created),
            ["lastUpdatedDateTime"] = GraphEndpoints.Date(chat.LastUpdated),
            ["chatType"] = chat.ChatType,
            ["webUrl"] = $"https://teams.microsoft.com/l/chat/{Uri.EscapeDataString(chat.Id)}/0?tenantId={r.Store.TenantId}",
            ["tenantId"] = r.Store.TenantId,
        };
        if ((r.Query("expand") ?? string.Empty).Contains("members", StringComparison.OrdinalIgnoreCase))
        {
            result["members"] = new JsonArray(chat.MemberIds.Select(m => (JsonNode)Member(r.Store, chat, m)).ToArray());
        }

        return result;
    }

    private static JsonObject Member(TenantStore store, ChatEntry chat, string userId)
    {
        var user = store.FindUser(userId);
        return new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.aadUserConversationMember",
            ["id"] = Ids.Guid($"member:{chat.Id}/{userId}").ToString(),
            ["roles"] = new JsonArray("owner"),
            ["displayName"] = user?.DisplayName,
            ["visibleHistoryStartDateTime"] = "0001-01-01T00:00:00Z",
            ["userId"] = userId,
            ["email"] = user?.Mail,
            ["tenantId"] = store.TenantId,
        };
    }

    private static JsonObject Message(TenantStore store, ChatEntry chat, ChatMessageEntry message)
    {
        var json = Message(store, message);
        json["chatId"] = chat.Id;
        return json;
    }

    /// <summary>
    /// A chat or channel message as Graph shows it, without where it stands.
    /// </summary>
    internal static JsonObject Message(TenantStore store, ChatMessageEntry message)
    {
        var from = GraphEndpoints.IdentitySet(store, message.FromUserId);
        if (from["user"] is JsonObject user)
        {
            user["userIdentityType"] = "aadUser";
            user.Remove("email");
        }

        // importance, locale, mentions and reactions are fixed here, so an importance or mentions
        // given when posting are not kept, unlike Graph.
        return new JsonObject
        {
            ["id"] = message.Id,
            ["replyToId"] = message.ReplyToId,
            ["etag"] = message.Modified.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["messageType"] = "message",
            ["createdDateTime"] = GraphEndpoints.Date(message.Created),
            ["lastModifiedDateTime"] = GraphEndpoints.Date(message.Modified),
            ["deletedDateTime"] = message.Deleted ? GraphEndpoints.Date(message.Modified) : null,
            ["subject"] = message.Subject,
            ["importance"] = "normal",
            ["locale"] = "en-us",
            ["from"] = from,
            ["body"] = new JsonObject { ["contentType"] = message.ContentType, ["content"] = message.Content },
            ["attachments"] = message.Attachments.DeepClone(),
            ["mentions"] = new JsonArray(),
            ["reactions"] = new JsonArray(),
        };
    }

    /// <summary>
    /// The messages changed after the $deltatoken (all of them without one), oldest change first, in pages;
    /// the last page carries the @odata.deltaLink for the next round.
    /// </summary>
    private static Task Delta(GraphRequest r, ChatEntry chat, string owner)
    {
        var token = r.Query("deltatoken");
        long since = -1;
        if (!string.IsNullOrEmpty(token) && !long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out since))
        {
            throw new GraphException(400, "BadRequest", "The $deltatoken is invalid.");
        }

        var changed = chat.Messages.Where(m => m.Modified.ToUnixTimeMilliseconds() > since).OrderBy(m => m.Modified).ToList();
        var page = r.Page(changed.Select(m => Message(r.Store, chat, m)).ToList(), "Collection(chatMessage)");
        if (page["@odata.nextLink"] == null)
        {
            var last = chat.Messages.Select(m => m.Modified.ToUnixTimeMilliseconds()).DefaultIfEmpty(since).Max();
            var prefix = owner == null ? string.Empty : owner + "/";
            page["@odata.deltaLink"] = $"{r.BaseUrl}/{prefix}chats/{Uri.EscapeDataString(chat.Id)}/messages/delta?$deltatoken={last.ToString(CultureInfo.InvariantCulture)}";
        }

        return r.Json(page);
    }
}
