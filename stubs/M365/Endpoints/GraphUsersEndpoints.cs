// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Graph: the organization, users (get by id or user principal name, list with paging, delta, mailbox purpose) and
// groups (list, delta, members, owners, removing an owner, deleting a group to the directory's deleted items, and getting,
// restoring or deleting it for good from there).
using System.Text;
using System.Text.Json.Nodes;
using M365.Store;

namespace M365.Endpoints;

/// <summary>
/// Serves Graph organization, user and group reads, group deletion, restore from deleted items and
/// owner removal from the tenant store under its lock; unlike Graph, delta rounds never report
/// changes, and the deleted items hold groups only.
/// </summary>
public static class GraphUsersEndpoints
{
    // The properties v1.0 gives without $select; beta gives every property the tenant file has.
    private static readonly string[] DefaultV1 =
        ["businessPhones", "displayName", "givenName", "jobTitle", "mail", "mobilePhone", "officeLocation", "preferredLanguage", "surname", "userPrincipalName", "id"];

    public static void MapGraphUsers(this GraphRouter graph)
    {
        graph.Get("organization", r =>
        {
            lock (r.Store.Gate)
            {
                return r.Json(new JsonObject
                {
                    ["@odata.context"] = $"{r.BaseUrl}/$metadata#organization",
                    ["value"] = new JsonArray(r.Select(Organization(r.Store))),
                });
            }
        });

        graph.Get("organization/{id}", r =>
        {
            lock (r.Store.Gate)
            {
                if (!string.Equals(r["id"], r.Store.TenantId, StringComparison.OrdinalIgnoreCase))
                {
                    throw NotFound(r["id"]);
                }

                return r.Json(r.Select(Organization(r.Store)));
            }
        });

        graph.Get("users", r =>
        {
            lock (r.Store.Gate)
            {
                var users = Filter(r, r.Store.Users).Select(u => User(r, u)).ToList();
                return r.Json(r.Page(users, "users"));
            }
        });

        graph.Get("users/delta", r =>
        {
            lock (r.Store.Gate)
            {
                // Users do not change in the stand-in, so a delta token gives no changes, and a first round gives all.
                var token = r.Query("deltatoken");
                var users = string.IsNullOrEmpty(token) ? r.Store.Users.Select(u => User(r, u)).ToList() : new List<JsonObject>();
                if (!string.IsNullOrEmpty(token) && token != DeltaToken(r.Store))
                {
                    throw new GraphException(410, "SyncStateNotFound", "The sync state generation is not valid.");
                }

                var page = r.Page(users, "users(delta)");
                if (page["@odata.nextLink"] == null)
                {
                    page["@odata.deltaLink"] = $"{r.BaseUrl}/users/delta?$deltatoken={Uri.EscapeDataString(DeltaToken(r.Store))}";
                }

                return r.Json(page);
            }
        });

        graph.Get("users/{id}", r =>
        {
            lock (r.Store.Gate)
            {
                var user = r.Store.FindUser(r["id"]);
                // Graph finds users by id or user principal name, not by mail.
                if (user == null || !(string.Equals(user.Id, r["id"], StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(user.UserPrincipalName, r["id"], StringComparison.OrdinalIgnoreCase)))
                {
                    throw NotFound(r["id"]);
                }

                var body = r.Select(User(r, user));
                body["@odata.context"] = $"{r.BaseUrl}/$metadata#users/$entity";
                return r.Json(body);
            }
        });

        // The mailbox's purpose (beta mailboxSettings/userPurpose and userPurposeV2): the tenant file's
        // mailboxSettings.userPurpose, "user" when it gives none; a user without a mailbox has none.
        graph.Get("users/{id}/mailboxSettings/{property}", r =>
        {
            lock (r.Store.Gate)
            {
                var user = r.Store.FindUser(r["id"]) ?? throw NotFound(r["id"]);
                if (r["property"] is not ("userPurpose" or "userPurposeV2"))
                {
                    throw new GraphException(400, "BadRequest", $"Resource not found for the segment '{r["property"]}'.");
                }

                if (user.Mailbox == null)
                {
                    throw new GraphException(404, "MailboxNotEnabledForRESTAPI", "The mailbox is either inactive, soft-deleted, or is hosted on-premise.");
                }

                return r.Json(new JsonObject
                {
                    ["@odata.context"] = $"{r.BaseUrl}/$metadata#users('{user.Id}')/mailboxSettings/{r["property"]}",
                    ["value"] = (string)user.Extra["mailboxSettings"]?["userPurpose"] ?? "user",
                });
            }
        });

        graph.Get("groups/delta", r =>
        {
            lock (r.Store.Gate)
            {
                // As users/delta: a first round gives every group, a delta token no changes.
                var token = r.Query("deltatoken");
                if (!string.IsNullOrEmpty(token) && token != DeltaToken(r.Store, "groups"))
                {
                    throw new GraphException(410, "SyncStateNotFound", "The sync state generation is not valid.");
                }

                var groups = string.IsNullOrEmpty(token) ? r.Store.Groups.Select(g => Group(r.Store, g)).ToList() : new List<JsonObject>();
                var page = r.Page(groups, "groups(delta)");
                if (page["@odata.nextLink"] == null)
                {
                    page["@odata.deltaLink"] = $"{r.BaseUrl}/groups/delta?$deltatoken={Uri.EscapeDataString(DeltaToken(r.Store, "groups"))}";
                }

                return r.Json(page);
            }
        });

        graph.Get("groups", r =>
        {
            lock (r.Store.Gate)
            {
                // Graph applies $filter and $search to the group list; this stub ignores them and
                // lists every group.
                var groups = r.Store.Groups.Select(g => Group(r.Store, g)).ToList();
                return r.Json(r.Page(groups, "groups"));
            }
        });

        graph.Get("groups/{id}", r =>
        {
            lock (r.Store.Gate)
            {
                var group = r.Store.FindGroup(r["id"]) ?? throw NotFound(r["id"]);
                return r.Json(r.Select(Group(r.Store, group)));
            }
        });

        graph.Get("groups/{id}/members", r => GroupUsers(r, g => g.MemberIds));
        graph.Get("groups/{id}/owners", r => GroupUsers(r, g => g.OwnerIds));
        graph.Delete("groups/{id}", r =>
        {
            lock (r.Store.Gate)
            {
                var group = r.Store.FindGroup(r["id"]) ?? throw NotFound(r["id"]);
                r.Store.Groups.Remove(group);
                r.Store.DeletedGroups.Add(group);
                return r.NoContent();
            }
        });
        graph.Get("directory/deletedItems/{id}", r =>
        {
            lock (r.Store.Gate)
            {
                return r.Json(r.Select(DeletedGroup(r.Store, r["id"])));
            }
        });
        graph.Delete("directory/deletedItems/{id}", r =>
        {
            lock (r.Store.Gate)
            {
                r.Store.DeletedGroups.RemoveAll(g => g.Id == (string)DeletedGroup(r.Store, r["id"])["id"]);
                return r.NoContent();
            }
        });
        graph.Post("directory/deletedItems/{id}/restore", r =>
        {
            lock (r.Store.Gate)
            {
                var result = DeletedGroup(r.Store, r["id"]);
                var group = r.Store.DeletedGroups.First(g => g.Id == (string)result["id"]);
                r.Store.DeletedGroups.Remove(group);
                r.Store.Groups.Add(group);
                return r.Json(result);
            }
        });
        graph.Delete("groups/{id}/owners/{user}/$ref", r =>
        {
            lock (r.Store.Gate)
            {
                var group = r.Store.FindGroup(r["id"]) ?? throw NotFound(r["id"]);
                if (!group.OwnerIds.Remove(r.Store.FindUser(r["user"])?.Id ?? string.Empty))
                {
                    throw NotFound(r["user"]);
                }

                return r.NoContent();
            }
        });
    }

    /// <summary>A user as Graph shows it (the version's default properties, or all of them with $select or on beta).</summary>
    public static JsonObject User(GraphRequest r, UserEntry user)
    {
        var full = new JsonObject
        {
            ["id"] = user.Id,
            ["businessPhones"] = new JsonArray(),
            ["displayName"] = user.DisplayName,
            ["givenName"] = null,
            ["jobTitle"] = null,
            ["mail"] = user.Mail,
            ["mobilePhone"] = null,
            ["officeLocation"] = null,
            ["preferredLanguage"] = null,
            ["surname"] = null,
            ["userPrincipalName"] = user.UserPrincipalName,
            ["accountEnabled"] = true,
            ["userType"] = "Member",
            ["createdDateTime"] = GraphEndpoints.Date(r.Store.Created),
            ["mailNickname"] = user.UserPrincipalName.Split('@')[0],
            ["proxyAddresses"] = user.Mail == null ? new JsonArray() : new JsonArray("SMTP:" + user.Mail),
        };
        foreach (var (key, value) in user.Extra)
        {
            full[key] = value?.DeepClone();
        }

        // With $select, Graph returns only the named properties; this stub returns every property
        // it has.
        if (r.Version == "beta" || !string.IsNullOrEmpty(r.Query("select")))
        {
            return full;
        }

        var result = new JsonObject();
        foreach (var name in DefaultV1)
        {
            result[name] = full[name]?.DeepClone();
        }

        return result;
    }

    public static JsonObject Group(TenantStore store, GroupEntry group)
    {
        var result = new JsonObject
        {
            ["id"] = group.Id,
            ["createdDateTime"] = GraphEndpoints.Date(group.Created),
            ["description"] = group.Description,
            ["displayName"] = group.DisplayName,
            ["groupTypes"] = new JsonArray(group.GroupTypes.Select(t => (JsonNode)JsonValue.Create(t)).ToArray()),
            ["mail"] = group.Mail,
            ["mailEnabled"] = group.MailEnabled,
            ["mailNickname"] = group.MailNickname,
            ["securityEnabled"] = group.SecurityEnabled,
            ["visibility"] = group.Visibility,
            ["resourceProvisioningOptions"] = group.Team == null ? new JsonArray() : new JsonArray("Team"),
        };
        foreach (var (key, value) in group.Extra)
        {
            result[key] = value?.DeepClone();
        }

        return result;
    }

    /// <summary>A group of the directory's deleted items, as a directoryObject of its type.</summary>
    private static JsonObject DeletedGroup(TenantStore store, string id)
    {
        var group = store.DeletedGroups.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)) ?? throw NotFound(id);
        var result = Group(store, group);
        result["@odata.type"] = "#microsoft.graph.group";
        // Graph reports when the group was deleted; this stub stamps the time of each read, so the
        // value changes between calls.
        result["deletedDateTime"] = GraphEndpoints.Date(DateTimeOffset.UtcNow);
        return result;
    }

    private static Task GroupUsers(GraphRequest r, Func<GroupEntry, List<string>> ids)
    {
        lock (r.Store.Gate)
        {
            var group = r.Store.FindGroup(r["id"]) ?? throw NotFound(r["id"]);
            // Graph lists groups, devices and other directory objects among members and owners;
            // this stub drops any id that is not a user.
            var users = ids(group).Select(r.Store.FindUser).Where(u => u != null).Select(u =>
            {
                var user = User(r, u);
                user["@odata.type"] = "#microsoft.graph.user";
                return user;
            }).ToList();
            return r.Json(r.Page(users, "directoryObjects"));
        }
    }

    /// <summary>
    /// countryLetterCode and preferredLanguage are fixed here and assignedPlans is always empty,
    /// where Graph gives the tenant's own values.
    /// </summary>
    private static JsonObject Organization(TenantStore store) => new()
    {
        ["id"] = store.TenantId,
        ["displayName"] = store.DisplayName,
        ["createdDateTime"] = GraphEndpoints.Date(store.Created),
        ["tenantType"] = "AAD",
        ["countryLetterCode"] = "US",
        ["preferredLanguage"] = "en",
        ["verifiedDomains"] = new JsonArray(new JsonObject
        {
            ["capabilities"] = "Email, OfficeCommunicationsOnline",
            ["isDefault"] = true,
            ["isInitial"] = true,
            ["name"] = store.InitialDomain,
            ["type"] = "Managed",
        }),
        ["assignedPlans"] = new JsonArray(),
        ["businessPhones"] = new JsonArray(),
    };

    /// <summary>$filter on users: "prop eq 'value'" joined by "and" (mail, userPrincipalName, displayName, id...).</summary>
    private static IEnumerable<UserEntry> Filter(GraphRequest r, IEnumerable<UserEntry> users)
    {
        var filter = r.Query("filter");
        if (string.IsNullOrWhiteSpace(filter))
        {
            return users;
        }

        // Graph's $filter also takes other operators and functions such as startswith and or; this
        // stub reads only eq conditions joined by and.
        var conditions = filter.Split(" and ", StringSplitOptions.TrimEntries).Select(c =>
        {
            var parts = c.Split(" eq ", 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2)
            {
                throw new GraphException(400, "Request_UnsupportedQuery", $"Unsupported query: {filter}");
            }

            return (Property: parts[0], Value: parts[1].Trim('\'').Replace("''", "'"));
        }).ToList();
        return users.Where(u => conditions.All(c =>
        {
            var value = c.Property.ToLowerInvariant() switch
            {
                "id" => u.Id,
                "mail" => u.Mail,
                "userprincipalname" => u.UserPrincipalName,
                "displayname" => u.DisplayName,
                _ => (string)u.Extra[c.Property],
            };
            return string.Equals(value, c.Value, StringComparison.OrdinalIgnoreCase);
        }));
    }

    private static string DeltaToken(TenantStore store, string kind = "users") => Convert.ToBase64String(Encoding.UTF8.GetBytes($"{kind}:{store.Epoch}"));

    public static GraphException NotFound(string id) =>
        new(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");
}
