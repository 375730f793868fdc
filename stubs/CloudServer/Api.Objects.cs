// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// Protected objects (poGuid) and their versions (povGuid), created by file and dir metadata and read back
// by the agent's restore, listing and lookup calls.

using System.Text;
using System.Text.Json.Nodes;

namespace CloudServer;

public sealed partial class Api
{
    private static readonly HashSet<string> FileFields = new()
    {
        "externalSourceId", "lastWriteDate", "metadata", "name", "objectType", "parentGuid", "quickXorHash", "size", "transferGuid", "type"
    };

    private static readonly HashSet<string> DirFields = new()
    {
        "displayName", "externalSourceId", "lastWriteTime", "metadata", "name", "parent", "type"
    };

    // ------------------------------------------------------------------ create

    /// <summary>
    /// POST protected-objects/file/metadata [FileMetadataRequest] → [{poGuid, povGuid, externalSourceId}].
    /// A file is the same protected object as a live one with the same parent and externalSourceId
    /// (or, without one, the same name and type); every post adds a version.
    /// </summary>
    public JsonNode PostFileMetadata(Req r)
    {
        var items = r.Body switch
        {
            JsonArray a => a.OfType<JsonObject>().ToList(),
            JsonObject o => new List<JsonObject> { o },
            _ => throw ApiError.BadRequest("Expected a list of file metadata")
        };
        var result = new JsonArray();
        foreach (var item in items)
        {
            var parentGuid = item.Str("parentGuid");
            var ext = item.Str("externalSourceId");
            var name = item.Str("name");
            var type = item.Str("objectType") ?? "FILE";
            var po = FindLive(parentGuid, ext, name, type, container: false);
            if (po == null)
            {
                po = NewObject(parentGuid, null, name, null, ext, type, container: false, Extra(item, FileFields), r.TaskGuid);
            }
            else
            {
                po.Name = name ?? po.Name;
                po.Type = type;
            }

            var v = NewVersion(po, r.TaskGuid);
            v.Metadata = item.Str("metadata");
            v.FileSize = item.Long("size") ?? 0;
            v.LastWriteDate = item.Long("lastWriteDate") ?? v.CreationDate;
            v.QuickXorHash = item.Str("quickXorHash");
            v.TransferGuid = item.Str("transferGuid");
            v.SubType = item.Str("type");
            v.DisplayName = name;
            result.Add(J.O(("poGuid", po.Guid), ("povGuid", v.Guid), ("externalSourceId", ext)));
        }

        return result;
    }

    /// <summary>
    /// POST protected-objects/dir/metadata ProtectedObjectRequest → ProtectedObjectDTO. A container is
    /// the same as a live one with the same parent and externalSourceId (or name and type); a new
    /// version is added when it is new or its metadata changed.
    /// </summary>
    public JsonNode PostDirMetadata(Req r)
    {
        var b = r.Body as JsonObject ?? throw ApiError.BadRequest("Expected directory metadata");
        var parentGuid = b.Get("parent").Str("guid");
        var parentName = b.Get("parent").Str("name");
        var ext = b.Str("externalSourceId");
        var name = b.Str("name");
        var type = b.Str("type") ?? "DIRECTORY";
        var metadata = b.Str("metadata");
        var po = FindLive(parentGuid, ext, name, type, container: true);
        var newVersion = false;
        if (po == null)
        {
            po = NewObject(parentGuid, parentName, name, b.Str("displayName"), ext, type, container: true, Extra(b, DirFields), r.TaskGuid);
            newVersion = true;
        }
        else
        {
            po.Name = name ?? po.Name;
            po.DisplayName = b.Str("displayName") ?? po.DisplayName;
            po.ParentName = parentName ?? po.ParentName;
            newVersion = LastVersion(po, null)?.Metadata != metadata;
        }

        if (newVersion)
        {
            var v = NewVersion(po, r.TaskGuid);
            v.Metadata = metadata;
            v.LastWriteDate = b.Long("lastWriteTime") ?? v.CreationDate;
            v.DisplayName = po.DisplayName ?? po.Name;
            v.Stored = true;
        }

        return PoDto(po, LastVersion(po, null));
    }

    private PoRec FindLive(string parentGuid, string ext, string name, string type, bool container)
    {
        if (!_s.ByParent.TryGetValue(parentGuid ?? "", out var siblings))
        {
            return null;
        }

        return siblings.LastOrDefault(p => !p.Deleted && p.IsContainer == container &&
            (!string.IsNullOrEmpty(ext)
                ? p.ExternalSourceId == ext || p.NewExternalSourceId == ext
                : string.IsNullOrEmpty(p.ExternalSourceId) && p.Name == name && p.Type == type));
    }

    private PoRec NewObject(string parentGuid, string parentName, string name, string displayName, string ext, string type, bool container, JsonObject extra, string taskGuid)
    {
        var po = new PoRec
        {
            Guid = J.NewGuid(),
            ParentGuid = parentGuid,
            ParentName = parentName,
            Name = name,
            DisplayName = displayName,
            ExternalSourceId = ext,
            Type = type,
            IsContainer = container,
            Seq = ++_s.Sequence,
            Extra = extra,
            TaskGuid = taskGuid
        };
        _s.Objects[po.Guid] = po;
        _s.IndexParent(po);
        _s.IndexExternal(po);
        return po;
    }

    private VerRec NewVersion(PoRec po, string taskGuid)
    {
        var now = J.NowMs();
        // Creation dates of one object's versions are strictly increasing, so a point in time picks one.
        var last = po.Versions.LastOrDefault();
        if (last != null && now <= last.CreationDate)
        {
            now = last.CreationDate + 1;
        }

        var v = new VerRec
        {
            Guid = J.NewGuid(),
            CloudVersion = po.Versions.Count + 1,
            CreationDate = now,
            TaskGuid = taskGuid
        };
        po.Versions.Add(v);
        _s.ByVersion[v.Guid] = (po, v);
        return v;
    }

    private static JsonObject Extra(JsonObject item, HashSet<string> known)
    {
        var extra = new JsonObject();
        foreach (var (k, v) in item)
        {
            if (!known.Contains(k) && v != null)
            {
                extra[k] = v.DeepClone();
            }
        }

        return extra.Count == 0 ? null : extra;
    }

    // ------------------------------------------------------------------ read

    /// <summary>
    /// The version that a point in time (unix ms; seconds are taken as such) selects: the newest not
    /// refused by ready-to-store and created no later than it.
    /// </summary>
    private static VerRec LastVersion(PoRec po, long? pointInTime)
    {
        if (pointInTime is > 0 and < 100_000_000_000)
        {
            pointInTime *= 1000;
        }

        return po.Versions.LastOrDefault(v => v.Stored != false && (pointInTime == null || pointInTime <= 0 || v.CreationDate <= pointInTime));
    }

    private PoRec PoOf(string guid)
    {
        return guid != null && _s.Objects.TryGetValue(guid, out var po) ? po : throw ApiError.Missing($"protected object {guid}");
    }

    private string ParentNameOf(PoRec po)
    {
        if (po.ParentGuid != null && _s.Objects.TryGetValue(po.ParentGuid, out var parent) && !string.IsNullOrEmpty(parent.Name))
        {
            return parent.Name;
        }

        if (!string.IsNullOrEmpty(po.ParentName))
        {
            return po.ParentName;
        }

        foreach (var kind in _s.Entities.Values)
        {
            foreach (var e in kind.Values)
            {
                if (e.Str("guid") == po.ParentGuid)
                {
                    var n = e.Str("name") ?? e.Str("email") ?? e.Str("displayName");
                    if (!string.IsNullOrEmpty(n))
                    {
                        return n;
                    }
                }
            }
        }

        return po.ParentGuid;
    }

    private static JsonObject VersionBrief(VerRec v)
    {
        return J.O(
            ("guid", v.Guid),
            ("cloudVersion", v.CloudVersion),
            ("creationDate", v.CreationDate),
            ("displayName", v.DisplayName),
            ("fileSize", v.FileSize),
            ("lastWriteDate", v.LastWriteDate),
            ("metadata", v.Metadata),
            ("quickXorHash", v.QuickXorHash));
    }

    private static JsonObject VersionFull(PoRec po, VerRec v)
    {
        var o = VersionBrief(v);
        o["protectedObjectGuid"] = po.Guid;
        if (v.DeletionDate != null)
        {
            o["deletionDate"] = v.DeletionDate;
        }

        o["verificationStatus"] = v.VerificationStatus;
        return o;
    }

    /// <summary>ProtectedObjectDTO.</summary>
    private JsonObject PoDto(PoRec po, VerRec v)
    {
        return J.O(
            ("guid", po.Guid),
            ("name", po.Name),
            ("displayName", po.DisplayName ?? v?.DisplayName),
            ("externalSourceId", po.ExternalSourceId),
            ("newExternalSourceId", po.NewExternalSourceId),
            ("type", po.Type),
            ("deleted", po.Deleted),
            ("parent", J.O(("guid", po.ParentGuid), ("name", ParentNameOf(po)))),
            ("metadata", v?.Metadata),
            ("povGuid", v?.Guid),
            ("backupTime", v?.CreationDate),
            ("modificationTime", v?.LastWriteDate),
            ("fileSize", v?.FileSize),
            ("verificationStatus", v?.VerificationStatus),
            ("lastVersion", v == null ? null : VersionBrief(v)));
    }

    private IEnumerable<PoRec> Children(string parentGuid, bool includeDeleted, string filter)
    {
        if (!_s.ByParent.TryGetValue(parentGuid ?? "", out var list))
        {
            return Enumerable.Empty<PoRec>();
        }

        var filters = (filter ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => f.ToUpperInvariant()).ToHashSet();
        return list.Where(p => (includeDeleted || !p.Deleted) && LastVersion(p, null) != null)
            .Where(p => !(filters.Contains("CONTAINERS") || filters.Contains("DIRECTORY")) || p.IsContainer)
            .Where(p => !filters.Contains("EXCLUDE_FOLDERS") || !p.IsContainer)
            .OrderBy(p => p.Seq)
            .ToList();
    }

    private static IEnumerable<T> Page<T>(Req r, IEnumerable<T> items)
    {
        var page = int.TryParse(r.Query("page"), out var p) && p > 0 ? p : 0;
        var size = int.TryParse(r.Query("size"), out var s) && s > 0 ? s : 100;
        return items.Skip(page * size).Take(size);
    }

    /// <summary>GET protected-objects/{poGuid}/children?page&amp;size&amp;filterObjects&amp;deleted.</summary>
    public JsonNode GetChildren(Req r)
    {
        var includeDeleted = string.Equals(r.Query("deleted"), "true", StringComparison.OrdinalIgnoreCase);
        var children = Children(r.Route("poGuid"), includeDeleted, r.Query("filterObjects"));
        return J.Arr(Page(r, children).Select(p => (JsonNode)PoDto(p, LastVersion(p, null))));
    }

    /// <summary>GET protected-objects/{poGuid}/children-with-versions?page&amp;size&amp;filterObjects.</summary>
    public JsonNode GetChildrenWithVersions(Req r)
    {
        var children = Children(r.Route("poGuid"), includeDeleted: true, r.Query("filterObjects"));
        return J.Arr(Page(r, children).Select(p => (JsonNode)J.O(
            ("guid", p.Guid),
            ("name", p.Name),
            ("displayName", p.DisplayName),
            ("externalSourceId", p.ExternalSourceId),
            ("newExternalSourceId", p.NewExternalSourceId),
            ("type", p.Type),
            ("deleted", p.Deleted),
            ("parent", J.O(("guid", p.ParentGuid), ("name", ParentNameOf(p)))),
            ("lastVersionGuid", LastVersion(p, null)?.Guid),
            ("versions", J.Arr(p.Versions.Where(v => v.Stored != false).Select(v => (JsonNode)VersionFull(p, v)))))));
    }

    public JsonNode GetObject(Req r)
    {
        var po = PoOf(r.Route("poGuid"));
        var v = LastVersion(po, PointInTime(r)) ?? throw ApiError.Missing($"version of {po.Guid} at the point in time");
        return PoDto(po, v);
    }

    private static long? PointInTime(Req r) => long.TryParse(r.Query("pointInTime"), out var pit) ? pit : null;

    /// <summary>GET protected-objects/{poGuid}/with-directory: the object and the path of its ancestors.</summary>
    public JsonNode GetWithDirectory(Req r)
    {
        var po = PoOf(r.Route("poGuid"));
        var v = LastVersion(po, PointInTime(r)) ?? throw ApiError.Missing($"version of {po.Guid} at the point in time");
        var names = new List<string>();
        var seen = new HashSet<string>();
        var parentGuid = po.ParentGuid;
        while (parentGuid != null && seen.Add(parentGuid) && _s.Objects.TryGetValue(parentGuid, out var parent))
        {
            names.Add(parent.Name);
            parentGuid = parent.ParentGuid;
        }

        names.Reverse();
        var dto = PoDto(po, v);
        dto["directory"] = "/" + string.Join("/", names);
        return dto;
    }

    /// <summary>GET protected-objects/{poGuid}/count-recursive: live containers and files below it.</summary>
    public JsonNode CountRecursive(Req r)
    {
        var root = r.Route("poGuid");
        int dirs = 0, files = 0;
        var queue = new Queue<string>();
        queue.Enqueue(root);
        var seen = new HashSet<string> { root };
        while (queue.Count > 0)
        {
            foreach (var c in Children(queue.Dequeue(), includeDeleted: false, null))
            {
                if (!seen.Add(c.Guid))
                {
                    continue;
                }

                if (c.IsContainer)
                {
                    dirs++;
                    queue.Enqueue(c.Guid);
                }
                else
                {
                    files++;
                }
            }
        }

        return J.O(("dirsCount", dirs), ("filesCount", files));
    }

    /// <summary>
    /// GET protected-objects/{poGuid}/event-occurrence: the objects whose metadata names the series
    /// master (the agent's CalendarEventMetadata writes "seriesMaterId") and the master's children.
    /// </summary>
    public JsonNode EventOccurrences(Req r)
    {
        var master = PoOf(r.Route("poGuid"));
        var ids = new[] { master.ExternalSourceId, master.NewExternalSourceId }.Where(x => !string.IsNullOrEmpty(x)).ToHashSet();
        var result = new List<PoRec>();
        foreach (var po in _s.Objects.Values.OrderBy(p => p.Seq))
        {
            if (po == master)
            {
                continue;
            }

            var v = LastVersion(po, null);
            if (v?.Metadata == null || !v.Metadata.Contains("seriesMa", StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                var m = J.Parse(v.Metadata);
                var sm = m.Str("seriesMaterId") ?? m.Str("seriesMasterId");
                if (sm != null && ids.Contains(sm))
                {
                    result.Add(po);
                }
            }
            catch
            {
                // metadata that is not JSON names no series master
            }
        }

        result.AddRange(Children(master.Guid, includeDeleted: true, null).Where(c => !result.Contains(c)));
        return J.Arr(result.Select(p => (JsonNode)PoDto(p, LastVersion(p, null))));
    }

    public JsonNode GetByExternalId(Req r)
    {
        var id = r.Route("id");
        var list = _s.ByExternalId.TryGetValue(id ?? "", out var l) ? l : new List<PoRec>();
        return J.Arr(list.Where(p => !p.Deleted).Select(p => (p, v: LastVersion(p, null))).Where(x => x.v != null)
            .OrderBy(x => x.p.Seq).Select(x => (JsonNode)PoDto(x.p, x.v)));
    }

    // ------------------------------------------------------------------ change

    /// <summary>PATCH protected-objects/{poGuid} ProtectedObjectPatchRequest → ProtectedObjectDTO.</summary>
    public JsonNode PatchObject(Req r)
    {
        var po = PoOf(r.Route("poGuid"));
        var b = r.Body as JsonObject ?? throw ApiError.BadRequest("Expected a patch");
        _s.UnindexExternal(po);
        if (b.ContainsKey("name") && b.Str("name") != null)
        {
            po.Name = b.Str("name");
        }

        if (b.ContainsKey("displayName"))
        {
            po.DisplayName = b.Str("displayName");
        }

        if (b.ContainsKey("externalSourceId") && b.Str("externalSourceId") != null)
        {
            po.ExternalSourceId = b.Str("externalSourceId");
        }

        if (b.ContainsKey("newExternalSourceId"))
        {
            po.NewExternalSourceId = b.Str("newExternalSourceId");
        }

        _s.IndexExternal(po);
        if (b.Bool("deleted") is { } deleted)
        {
            if (deleted)
            {
                MarkDeleted(po, recursive: false);
            }
            else
            {
                po.Deleted = false;
                po.DeletedAt = null;
            }
        }

        var v = LastVersion(po, null);
        if (v != null)
        {
            if (b.ContainsKey("metadata"))
            {
                v.Metadata = b.Str("metadata");
            }

            if (b.Long("lastWriteTime") is { } lwt)
            {
                v.LastWriteDate = lwt;
            }
        }

        return PoDto(po, v);
    }

    /// <summary>DELETE protected-objects/{poGuid}: marks it and what is below it deleted (restore with deleted=true still sees them).</summary>
    public JsonNode DeleteObject(Req r)
    {
        MarkDeleted(PoOf(r.Route("poGuid")), recursive: true);
        return new JsonObject();
    }

    /// <summary>DELETE protected-objects/{poGuid}/async → {asyncJobGuid}; the job is finished at once.</summary>
    public JsonNode DeleteObjectAsync(Req r)
    {
        var po = PoOf(r.Route("poGuid"));
        MarkDeleted(po, recursive: true);
        return J.O(("asyncJobGuid", NewJob("delete", new[] { po.Guid }, success: true).Guid));
    }

    /// <summary>DELETE protected-objects/external-source-id/{id}: marks every live object with that id deleted.</summary>
    public JsonNode DeleteByExternalId(Req r)
    {
        var id = r.Route("id");
        var list = _s.ByExternalId.TryGetValue(id ?? "", out var l) ? l.Where(p => !p.Deleted).ToList() : new List<PoRec>();
        if (list.Count == 0)
        {
            throw ApiError.Missing($"protected object with external source id {id}");
        }

        foreach (var po in list)
        {
            MarkDeleted(po, recursive: true, when: r.Body.Long("lastModified"));
        }

        return new JsonObject();
    }

    private void MarkDeleted(PoRec po, bool recursive, long? when = null)
    {
        var now = when ?? J.NowMs();
        var stack = new Stack<PoRec>();
        stack.Push(po);
        var seen = new HashSet<string>();
        while (stack.Count > 0)
        {
            var p = stack.Pop();
            if (!seen.Add(p.Guid))
            {
                continue;
            }

            if (!p.Deleted)
            {
                p.Deleted = true;
                p.DeletedAt = now;
                var v = LastVersion(p, null);
                if (v != null)
                {
                    v.DeletionDate = now;
                }
            }

            if (recursive && _s.ByParent.TryGetValue(p.Guid, out var children))
            {
                foreach (var c in children)
                {
                    stack.Push(c);
                }
            }
        }
    }

    /// <summary>PUT protected-objects/{guid}/data-verification-status: the guid is a version's (or an object's, meaning its last version).</summary>
    public JsonNode DataVerificationStatus(Req r)
    {
        var guid = r.Route("poGuid");
        var status = r.Body.Str("verificationStatus") ?? throw ApiError.BadRequest("Missing verificationStatus");
        VerRec v;
        if (_s.ByVersion.TryGetValue(guid, out var pv))
        {
            v = pv.Ver;
        }
        else
        {
            v = LastVersion(PoOf(guid), null) ?? throw ApiError.Missing($"version of {guid}");
        }

        v.VerificationStatus = status;
        return new JsonObject();
    }

    /// <summary>POST protected-objects/ready-to-store {"povGuid":true|false} → {"notFoundPovGuids":[…]}.</summary>
    public JsonNode ReadyToStore(Req r)
    {
        var b = r.Body as JsonObject ?? throw ApiError.BadRequest("Expected an object of version guids");
        var notFound = new JsonArray();
        foreach (var (povGuid, value) in b)
        {
            if (_s.ByVersion.TryGetValue(povGuid, out var pv))
            {
                pv.Ver.Stored = value is JsonValue jv && jv.TryGetValue<bool>(out var ok) ? ok : true;
            }
            else
            {
                notFound.Add(povGuid);
            }
        }

        return J.O(("notFoundPovGuids", notFound));
    }

    // ------------------------------------------------------------------ preview

    public JsonNode PutPreview(Req r)
    {
        PoOf(r.Route("poGuid")).Preview = Convert.ToBase64String(PreviewBytes(r));
        return new JsonObject();
    }

    /// <summary>The preview bytes; empty for an object that has none yet (the agent then makes the first one).</summary>
    public object GetPreview(Req r)
    {
        var po = PoOf(r.Route("poGuid"));
        return new RawAnswer(po.Preview == null ? Array.Empty<byte>() : Convert.FromBase64String(po.Preview), "application/octet-stream");
    }

    public JsonNode PutPreviewByExternalId(Req r)
    {
        var id = r.Route("id");
        var list = _s.ByExternalId.TryGetValue(id ?? "", out var l) ? l.Where(p => !p.Deleted).ToList() : new List<PoRec>();
        if (list.Count == 0)
        {
            throw ApiError.Missing($"protected object with external source id {id}");
        }

        var bytes = Convert.ToBase64String(PreviewBytes(r));
        foreach (var po in list)
        {
            po.Preview = bytes;
        }

        return new JsonObject();
    }

    /// <summary>The Kiota client sends the preview as a JSON string; the REST client as the JSON itself.</summary>
    private static byte[] PreviewBytes(Req r)
    {
        if (r.Body is JsonValue v && v.TryGetValue<string>(out var s))
        {
            return Encoding.UTF8.GetBytes(s);
        }

        return r.Raw ?? Array.Empty<byte>();
    }

    // ------------------------------------------------------------------ restore and async jobs

    /// <summary>POST protected-objects/restore ["guid"] → {asyncJobGuid}; the job succeeds when every guid is a known object or version.</summary>
    public JsonNode Restore(Req r)
    {
        var guids = (r.Body as JsonArray ?? throw ApiError.BadRequest("Expected a list of guids")).Select(x => x?.ToString()).ToList();
        var unknown = guids.Where(g => g == null || (!_s.Objects.ContainsKey(g) && !_s.ByVersion.ContainsKey(g))).ToList();
        if (unknown.Count > 0)
        {
            Log($"restore: unknown guid(s) {string.Join(", ", unknown)}; the async job fails");
        }

        return J.O(("asyncJobGuid", NewJob("restore", guids, success: unknown.Count == 0).Guid));
    }

    public JsonNode RestoreFinished(Req r) => new JsonObject();

    public JsonNode AsyncJob(Req r)
    {
        var id = r.Route("id");
        var job = id != null && _s.AsyncJobs.TryGetValue(id, out var j) ? j : throw ApiError.Missing($"async job {id}");
        return J.O(("finished", job.Finished), ("success", job.Success));
    }

    private AsyncJobRec NewJob(string kind, IEnumerable<string> guids, bool success)
    {
        var job = new AsyncJobRec
        {
            Guid = J.NewGuid(),
            Kind = kind,
            Guids = guids.ToList(),
            Finished = true,
            Success = success,
            Created = J.NowMs()
        };
        _s.AsyncJobs[job.Guid] = job;
        return job;
    }
}
