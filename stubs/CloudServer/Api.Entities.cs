// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// Protected entities that the import tasks post (users, groups, teams, sites and their metadata) and the
// unprotected objects that backups keep; both are kept as posted and read back.

using System.Text.Json.Nodes;

namespace CloudServer;

public sealed partial class Api
{
    /// <summary>POST protected-entity/{kind} [..]: keeps each entity, matched by guid, externalSourceId or email.</summary>
    public JsonNode PostEntities(Req r, string kind)
    {
        var items = r.Body switch
        {
            JsonArray a => a.OfType<JsonObject>().ToList(),
            JsonObject o => new List<JsonObject> { o },
            _ => throw ApiError.BadRequest($"Expected a list of {kind}")
        };
        foreach (var item in items)
        {
            UpsertEntity(kind, (JsonObject)item.DeepClone(), onlyIfNew: false);
        }

        Log($"protected-entity/{kind}: {items.Count} kept ({(_s.Entities.TryGetValue(kind, out var known) ? known.Count : 0)} known)");
        return new JsonObject();
    }

    private JsonObject UpsertEntity(string kind, JsonObject item, bool onlyIfNew)
    {
        if (!_s.Entities.TryGetValue(kind, out var map))
        {
            _s.Entities[kind] = map = new Dictionary<string, JsonObject>();
        }

        var guid = item.Str("guid");
        var ext = item.Str("externalSourceId");
        var email = item.Str("email");
        var existing = map.Values.FirstOrDefault(e =>
            (guid != null && e.Str("guid") == guid) ||
            (ext != null && e.Str("externalSourceId") == ext) ||
            (guid == null && ext == null && email != null && string.Equals(e.Str("email"), email, StringComparison.OrdinalIgnoreCase)));
        if (existing != null)
        {
            if (!onlyIfNew)
            {
                foreach (var (k, v) in item.ToList())
                {
                    if (v != null && k != "guid")
                    {
                        existing[k] = v.DeepClone();
                    }
                }
            }

            return existing;
        }

        item["guid"] = guid ?? J.NewGuid();
        item["dateCreated"] ??= J.NowMs();
        map[item.Str("guid")] = item;
        return item;
    }

    /// <summary>POST protected-entity/{site|teams|group}/metadata {guid, metadata}.</summary>
    public JsonNode PostEntityMetadata(Req r, string kind)
    {
        var guid = r.Body.Str("guid") ?? throw ApiError.BadRequest("Missing guid");
        if (!_s.EntityMetadata.TryGetValue(kind, out var map))
        {
            _s.EntityMetadata[kind] = map = new Dictionary<string, JsonObject>();
        }

        map[guid] = J.O(("guid", guid), ("metadata", r.Body.Str("metadata")));
        return new JsonObject();
    }

    /// <summary>GET protected-entity/{site|teams}/{id}/metadata → {guid, metadata}; id is the guid or the entity's externalSourceId.</summary>
    public JsonNode GetEntityMetadata(Req r, string kind)
    {
        var id = r.Route("guid");
        if (_s.EntityMetadata.TryGetValue(kind, out var map))
        {
            if (map.TryGetValue(id, out var m))
            {
                return m;
            }

            if (_s.Entities.TryGetValue(kind, out var entities))
            {
                var e = entities.Values.FirstOrDefault(x => x.Str("externalSourceId") == id);
                if (e != null && map.TryGetValue(e.Str("guid"), out m))
                {
                    return m;
                }
            }
        }

        throw ApiError.Missing($"{kind} metadata of {id}");
    }

    /// <summary>GET protected-entity/tallatixuser/{guid} → UserDetails.</summary>
    public JsonNode GetUser(Req r)
    {
        var id = r.Route("guid");
        var users = _s.Entities.TryGetValue("tallatixuser", out var m) ? m.Values : Enumerable.Empty<JsonObject>();
        var u = users.FirstOrDefault(x => x.Str("guid") == id) ?? users.FirstOrDefault(x => x.Str("externalSourceId") == id)
                ?? throw ApiError.Missing($"user {id}");
        var name = u.Str("name") ?? string.Join(" ", new[] { u.Str("firstName"), u.Str("lastName") }.Where(x => !string.IsNullOrEmpty(x)));
        return J.O(
            ("guid", u.Str("guid")),
            ("email", u.Str("email")),
            ("name", string.IsNullOrEmpty(name) ? u.Str("email") : name),
            ("externalSourceId", u.Str("externalSourceId")),
            ("deleted", u.Bool("deleted") ?? false),
            ("dateCreated", u.Long("dateCreated")));
    }

    // ------------------------------------------------------------------ unprotected objects

    /// <summary>Unprotected objects belong to the protected entity and feature of the calling task (header JalveBex-task-guid).</summary>
    private string UnprotectedScope(Req r)
    {
        var t = _s.Tasks.FirstOrDefault(x => x.Guid == r.TaskGuid && x.Served != null);
        return t == null ? "global" : EntityKey(t.Served);
    }

    public JsonNode GetUnprotected(Req r)
    {
        var list = _s.Unprotected.TryGetValue(UnprotectedScope(r), out var l) ? l : new List<JsonObject>();
        var types = (r.Query("type") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        return J.Arr(Page(r, list.Where(x => types.Count == 0 || types.Contains(x.Str("type") ?? ""))));
    }

    public JsonNode PostUnprotected(Req r)
    {
        var scope = UnprotectedScope(r);
        if (!_s.Unprotected.TryGetValue(scope, out var list))
        {
            _s.Unprotected[scope] = list = new List<JsonObject>();
        }

        foreach (var item in (r.Body as JsonArray ?? throw ApiError.BadRequest("Expected a list")).OfType<JsonObject>())
        {
            var ext = item.Str("externalSourceId") ?? throw ApiError.BadRequest("Missing externalSourceId");
            list.RemoveAll(x => x.Str("externalSourceId") == ext && x.Str("type") == item.Str("type"));
            list.Add(J.O(("externalSourceId", ext), ("type", item.Str("type")), ("metadata", item.Str("metadata"))));
        }

        return new JsonObject();
    }

    /// <summary>DELETE agent/unprotected-objects [..] → the removed items (a non-empty body, as the agent requires).</summary>
    public JsonNode DeleteUnprotected(Req r)
    {
        var removed = new JsonArray();
        if (_s.Unprotected.TryGetValue(UnprotectedScope(r), out var list))
        {
            foreach (var item in (r.Body as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var ext = item.Str("externalSourceId");
                var type = item.Str("type");
                foreach (var x in list.Where(x => x.Str("externalSourceId") == ext && (type == null || x.Str("type") == type)).ToList())
                {
                    list.Remove(x);
                    removed.Add(x.DeepClone());
                }
            }
        }

        return removed;
    }

    /// <summary>GET /standin/state: what the stand-in stores, for a test or a person (not a call of the agent).</summary>
    public JsonNode Dump(Req r)
    {
        var node = System.Text.Json.JsonSerializer.SerializeToNode(_s, J.StateOptions) as JsonObject;
        node?.Remove("JwtKey");
        return node;
    }
}
