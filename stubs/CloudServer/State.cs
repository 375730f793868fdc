// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// What the stand-in stores: agents, services and features, tasks, protected objects and their versions,
// imported protected entities, unprotected objects, optional properties and async jobs. All of it is kept
// in memory and, with --state FILE, written to FILE so that a later run continues.

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CloudServer;

public sealed class AgentRec
{
    public string Guid { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public JsonNode Os { get; set; }
    public string Path { get; set; }
    public string Version { get; set; }
    public string MacAddress { get; set; }
    public string ActivationCode { get; set; }
    public JsonArray Services { get; set; } = new();
    public string ConfigGuid { get; set; }
    public long ConfigUpdateTime { get; set; }
    public long LastSeen { get; set; }
}

public sealed class ServiceRec
{
    public string Guid { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public JsonArray SettingKeys { get; set; } = new();
}

public sealed class FeatureRec
{
    public string Guid { get; set; }
    public string Name { get; set; }
    public string ServiceGuid { get; set; }
    public bool RequiresRequestParameters { get; set; }
    public JsonArray RequestParameterKeys { get; set; } = new();
}

public sealed class TaskRec
{
    public string Guid { get; set; }

    /// <summary>The entry as read from the tasks file (the NextTaskDTO's newTask).</summary>
    public JsonObject Source { get; set; }

    public bool HandedOut { get; set; }
    public string AgentGuid { get; set; }
    public long HandedOutAt { get; set; }

    /// <summary>The task as it was handed out (service, feature guid and optional properties filled in).</summary>
    public JsonObject Served { get; set; }

    public JsonObject LastState { get; set; }
    public string StateType { get; set; }
    public JsonObject LastProgress { get; set; }
    public bool Finished { get; set; }
}

public sealed class VerRec
{
    public string Guid { get; set; }
    public int CloudVersion { get; set; }
    public long CreationDate { get; set; }
    public long? DeletionDate { get; set; }
    public string DisplayName { get; set; }
    public long FileSize { get; set; }
    public long LastWriteDate { get; set; }
    public string Metadata { get; set; }
    public string QuickXorHash { get; set; }
    public string TransferGuid { get; set; }
    public string SubType { get; set; }

    /// <summary>null: not confirmed by ready-to-store yet; true/false: what ready-to-store said.</summary>
    public bool? Stored { get; set; }

    public string VerificationStatus { get; set; } = "NOT_VERIFIED";
    public string TaskGuid { get; set; }
}

public sealed class PoRec
{
    public string Guid { get; set; }
    public string ParentGuid { get; set; }
    public string ParentName { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string ExternalSourceId { get; set; }
    public string NewExternalSourceId { get; set; }
    public string Type { get; set; }

    /// <summary>Created through dir/metadata (a container) rather than file/metadata.</summary>
    public bool IsContainer { get; set; }

    public bool Deleted { get; set; }
    public long? DeletedAt { get; set; }
    public long Seq { get; set; }
    public List<VerRec> Versions { get; set; } = new();

    /// <summary>Preview bytes (GET/PUT preview), base64.</summary>
    public string Preview { get; set; }

    /// <summary>Fields of the creating request that are not modelled (Kiota additionalData).</summary>
    public JsonObject Extra { get; set; }

    public string TaskGuid { get; set; }
}

public sealed class AsyncJobRec
{
    public string Guid { get; set; }
    public string Kind { get; set; }
    public List<string> Guids { get; set; } = new();
    public bool Finished { get; set; }
    public bool Success { get; set; }
    public long Created { get; set; }
}

public sealed class State
{
    public string JwtKey { get; set; }
    public long Sequence { get; set; }
    public Dictionary<string, AgentRec> Agents { get; set; } = new();
    public List<ServiceRec> Services { get; set; } = new();
    public List<FeatureRec> Features { get; set; } = new();
    public List<TaskRec> Tasks { get; set; } = new();
    public Dictionary<string, PoRec> Objects { get; set; } = new();

    /// <summary>kind (tallatixuser, group, teams, site) → key → object as posted (plus a guid).</summary>
    public Dictionary<string, Dictionary<string, JsonObject>> Entities { get; set; } = new();

    /// <summary>kind (site, teams, group) → guid → {guid, metadata}.</summary>
    public Dictionary<string, Dictionary<string, JsonObject>> EntityMetadata { get; set; } = new();

    /// <summary>scope (protected entity and feature of the calling task, or "global") → items.</summary>
    public Dictionary<string, List<JsonObject>> Unprotected { get; set; } = new();

    /// <summary>protected entity and feature → the last optional properties the agent sent.</summary>
    public Dictionary<string, JsonArray> OptionalProperties { get; set; } = new();

    public Dictionary<string, AsyncJobRec> AsyncJobs { get; set; } = new();

    [JsonIgnore] public Dictionary<string, List<PoRec>> ByParent { get; } = new();
    [JsonIgnore] public Dictionary<string, List<PoRec>> ByExternalId { get; } = new();
    [JsonIgnore] public Dictionary<string, (PoRec Po, VerRec Ver)> ByVersion { get; } = new();

    public void RebuildIndexes()
    {
        ByParent.Clear();
        ByExternalId.Clear();
        ByVersion.Clear();
        foreach (var po in Objects.Values.OrderBy(p => p.Seq))
        {
            IndexParent(po);
            IndexExternal(po);
            foreach (var v in po.Versions)
            {
                ByVersion[v.Guid] = (po, v);
            }
        }
    }

    public void IndexParent(PoRec po)
    {
        var key = po.ParentGuid ?? "";
        if (!ByParent.TryGetValue(key, out var list))
        {
            ByParent[key] = list = new List<PoRec>();
        }

        list.Add(po);
    }

    public void UnindexParent(PoRec po)
    {
        if (ByParent.TryGetValue(po.ParentGuid ?? "", out var list))
        {
            list.Remove(po);
        }
    }

    public void IndexExternal(PoRec po)
    {
        foreach (var id in new[] { po.ExternalSourceId, po.NewExternalSourceId }.Where(x => !string.IsNullOrEmpty(x)).Distinct())
        {
            if (!ByExternalId.TryGetValue(id, out var list))
            {
                ByExternalId[id] = list = new List<PoRec>();
            }

            if (!list.Contains(po))
            {
                list.Add(po);
            }
        }
    }

    public void UnindexExternal(PoRec po)
    {
        foreach (var id in new[] { po.ExternalSourceId, po.NewExternalSourceId }.Where(x => !string.IsNullOrEmpty(x)))
        {
            if (ByExternalId.TryGetValue(id, out var list))
            {
                list.Remove(po);
            }
        }
    }

    public static State Load(string file)
    {
        var s = JsonSerializer.Deserialize<State>(File.ReadAllText(file), J.StateOptions) ?? new State();
        s.RebuildIndexes();
        return s;
    }

    public void Save(string file)
    {
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, J.StateOptions));
        File.Move(tmp, file, overwrite: true);
    }
}
