// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// Tasks: read from the --tasks file, handed out one per GET agent/tasks/next, and their state, progress
// and optional properties kept as the agent sends them.

using System.Text.Json.Nodes;

namespace CloudServer;

public sealed partial class Api
{
    /// <summary>
    /// Re-reads the tasks file when its time or length changed: new guids are added, entries not yet
    /// handed out are replaced, handed-out ones are kept as they were.
    /// </summary>
    private void ReloadTasksIfChanged()
    {
        if (_options.TasksFile == null)
        {
            return;
        }

        var fi = new FileInfo(_options.TasksFile);
        if (!fi.Exists)
        {
            if (_tasksFileLength != -2)
            {
                Log($"tasks file {_options.TasksFile} does not exist (yet); no tasks to hand out");
                _tasksFileLength = -2;
            }

            return;
        }

        if (fi.LastWriteTimeUtc == _tasksFileTime && fi.Length == _tasksFileLength)
        {
            return;
        }

        _tasksFileTime = fi.LastWriteTimeUtc;
        _tasksFileLength = fi.Length;
        JsonNode root;
        try
        {
            root = J.Parse(File.ReadAllText(fi.FullName));
        }
        catch (Exception e)
        {
            Log($"tasks file {fi.FullName} is not valid JSON, kept the tasks read before: {e.Message}");
            return;
        }

        IEnumerable<JsonNode> entries = root switch
        {
            JsonArray a => a,
            JsonObject o when o["tasks"] is JsonArray a => a,
            JsonObject o => new[] { o },
            _ => Array.Empty<JsonNode>()
        };
        if (root is JsonObject ro && ro["featureToggles"] is JsonArray toggles)
        {
            _featureToggles = (JsonArray)toggles.DeepClone();
        }

        var index = 0;
        int added = 0, replaced = 0;
        foreach (var entry in entries)
        {
            index++;
            if (entry is not JsonObject eo)
            {
                continue;
            }

            // An entry may also be a whole NextTaskDTO; its newTask is the task.
            var task = (JsonObject)((eo["newTask"] as JsonObject) ?? eo).DeepClone();
            var guid = task.Str("guid");
            if (string.IsNullOrEmpty(guid))
            {
                guid = $"task-{index}";
                task["guid"] = guid;
            }

            var rec = _s.Tasks.FirstOrDefault(t => t.Guid == guid);
            if (rec == null)
            {
                _s.Tasks.Add(new TaskRec { Guid = guid, Source = task });
                added++;
            }
            else if (!rec.HandedOut)
            {
                rec.Source = task;
                replaced++;
            }

            SeedEntities(task);
        }

        Log($"tasks file {fi.FullName}: {added} new task(s), {replaced} replaced, {_s.Tasks.Count(t => !t.HandedOut)} waiting");
        _dirty = true;
    }

    /// <summary>GET agent/tasks/next: the next task not yet handed out, or newTask null.</summary>
    public JsonNode NextTask(Req r)
    {
        ReloadTasksIfChanged();
        var agent = AgentOf(r.AgentGuid);
        agent.LastSeen = J.NowMs();
        var headerGuid = r.Header("JalveBex-agent-guid");
        if (!string.IsNullOrEmpty(headerGuid) && headerGuid != agent.Guid)
        {
            Log($"tasks/next: header JalveBex-agent-guid {headerGuid} differs from the logged-in agent {agent.Guid}");
        }

        JsonObject newTask = null;
        var rec = _s.Tasks.FirstOrDefault(t => !t.HandedOut);
        if (rec != null)
        {
            newTask = Prepare(rec.Source, agent.Guid);
            rec.HandedOut = true;
            rec.AgentGuid = agent.Guid;
            rec.HandedOutAt = J.NowMs();
            rec.Served = newTask;
            _dirty = true; // a GET that changes what is stored
            Log($"task {rec.Guid} ({newTask.Str("type")}, '{newTask.Get("settings").Get("serviceFeature").Str("name")}') handed out to agent {agent.Name}");
        }

        var answer = new JsonObject { ["newTask"] = newTask?.DeepClone() };
        answer["runningTasks"] = _options.SendRunningTasks
            ? J.Arr(_s.Tasks.Where(t => t.HandedOut && !t.Finished && t.AgentGuid == agent.Guid).Select(t => (JsonNode)JsonValue.Create(t.Guid)))
            : null;
        answer["featureToggles"] = _featureToggles.DeepClone();
        return answer;
    }

    /// <summary>
    /// The task as handed out: agentGuid, startTime and a QUEUED state when missing; the registered
    /// service's guid and name and the registered feature's guid; the optional properties the agent
    /// last sent for the same protected entity and feature when the entry has none.
    /// </summary>
    private JsonObject Prepare(JsonObject source, string agentGuid)
    {
        var task = (JsonObject)source.DeepClone();
        task["agentGuid"] = agentGuid;
        task["startTime"] ??= J.NowMs();
        task["state"] ??= new JsonObject { ["type"] = "QUEUED" };
        var settings = task["settings"] as JsonObject;
        if (settings == null)
        {
            task["settings"] = settings = new JsonObject();
        }

        FillService(task.Str("guid"), settings);
        settings["featureContainerGuid"] ??= FeatureContainerGuid(settings);

        if (settings["optionalProperties"] is not JsonArray { Count: > 0 }
            && _s.OptionalProperties.TryGetValue(EntityKey(task), out var stored))
        {
            settings["optionalProperties"] = stored.DeepClone();
        }

        settings["optionalProperties"] ??= new JsonArray();
        return task;
    }

    /// <summary>
    /// The feature container the server gives a task: the "office365" container of the task's
    /// protected entity (user, site, teams or group), under which the features keep theirs; for a
    /// teams task the "teams" container below it, in which the team's parts stand
    /// ("/office365/teams/teamsMembers"); for a user's chats task the chats' "userChats" container
    /// below it, which holds the backup's own "userChats" container of the chats
    /// ("/office365/userChats/userChats"). Made with the first task that needs it. None for a task
    /// without an entity.
    /// </summary>
    private string FeatureContainerGuid(JsonObject settings)
    {
        var entity = settings.Get("user").Str("guid") ?? settings.Get("site").Str("guid")
                     ?? settings.Get("teams").Str("guid") ?? settings.Get("group").Str("guid");
        if (entity == null)
        {
            return null;
        }

        var container = Container(entity, "office365");
        if (settings.Get("serviceFeature").Str("name")?.StartsWith("USER CHATS ") == true)
        {
            return Container(container.Guid, "userChats", "TEAMS_CHAT_DIRECTORY").Guid;
        }

        return (settings.Get("teams") != null ? Container(container.Guid, "teams") : container).Guid;
    }

    private PoRec Container(string parentGuid, string name, string type = "DIRECTORY")
    {
        var container = FindLive(parentGuid, null, name, type, container: true);
        if (container == null)
        {
            container = NewObject(parentGuid, null, name, null, null, type, container: true, null, null);
            NewVersion(container, null).Stored = true;
        }

        return container;
    }

    private static bool IsPlaceholder(string v) =>
        string.IsNullOrWhiteSpace(v) || v.StartsWith('<') || v == "*";

    private void FillService(string taskGuid, JsonObject settings)
    {
        var sf = settings["serviceFeature"] as JsonObject;
        if (sf == null)
        {
            settings["serviceFeature"] = sf = new JsonObject();
        }

        var sc = settings["serviceConfig"] as JsonObject;
        if (sc == null)
        {
            settings["serviceConfig"] = sc = new JsonObject { ["guid"] = J.NewGuid(), ["name"] = "stand-in service config" };
        }

        var svcNode = sc["service"] as JsonObject;
        if (svcNode == null)
        {
            sc["service"] = svcNode = new JsonObject();
        }

        var featureName = sf.Str("name");
        var givenServiceName = svcNode.Str("name");
        ServiceRec svc = null;
        if (!IsPlaceholder(givenServiceName))
        {
            svc = _s.Services.FirstOrDefault(s => s.Name == givenServiceName);
        }

        var features = _s.Features.Where(f => f.Name == featureName).ToList();
        svc ??= features.Select(f => _s.Services.FirstOrDefault(s => s.Guid == f.ServiceGuid)).FirstOrDefault(s => s != null);
        svc ??= _s.Services.Count == 1 ? _s.Services[0] : null;
        if (svc != null)
        {
            svcNode["guid"] = svc.Guid;
            svcNode["name"] = svc.Name;
            if (svcNode["version"] == null && svc.Version != null)
            {
                svcNode["version"] = svc.Version;
            }
        }
        else
        {
            Log($"task {taskGuid}: no registered service matches (service '{givenServiceName}', feature '{featureName}'); handed out as written");
        }

        var feature = features.FirstOrDefault(f => svc == null || f.ServiceGuid == svc.Guid);
        if (feature != null)
        {
            sf["guid"] = feature.Guid;
        }
        else
        {
            if (featureName != null)
            {
                Log($"task {taskGuid}: feature '{featureName}' is not registered by the agent");
            }

            if (IsPlaceholder(sf.Str("guid")))
            {
                sf["guid"] = J.NewGuid();
            }
        }
    }

    /// <summary>The protected entity and feature a task is about, e.g. "USER|u1|ONEDRIVE BACKUP".</summary>
    private static string EntityKey(JsonNode task)
    {
        var settings = task.Get("settings");
        var id = settings.Get("user").Str("guid") ?? settings.Get("user").Str("externalSourceId") ?? settings.Get("user").Str("email")
                 ?? settings.Get("teams").Str("externalSourceId") ?? settings.Get("teams").Str("guid")
                 ?? settings.Get("site").Str("guid") ?? settings.Get("site").Str("externalSourceId")
                 ?? settings.Get("group").Str("externalSourceId") ?? settings.Get("group").Str("guid")
                 ?? settings.Str("protectedEntityType");
        return $"{task.Str("type")}|{id}|{settings.Get("serviceFeature").Str("name")}";
    }

    private TaskRec TaskOf(string guid)
    {
        var t = _s.Tasks.FirstOrDefault(x => x.Guid == guid);
        if (t == null || !t.HandedOut)
        {
            throw new ApiError(400, ApiError.TaskIsNotAssignedToAgent, $"Task {guid} is not assigned to an agent");
        }

        return t;
    }

    /// <summary>PUT agent/tasks/{guid}/state.</summary>
    public JsonNode TaskState(Req r)
    {
        var t = TaskOf(r.Route("guid"));
        var body = r.Body as JsonObject ?? throw ApiError.BadRequest("Missing task state");
        t.LastState = (JsonObject)body.DeepClone();
        t.StateType = body.Str("type");
        if (t.StateType != null && FinalStates.Contains(t.StateType))
        {
            t.Finished = true;
        }

        var codes = body.Get("errorCodes") is JsonArray ec && ec.Count > 0 ? " errorCodes " + ec.Text() : "";
        Log($"task {t.Guid} state {t.StateType}{(body.Str("stage") is { } st ? " stage " + st : "")}{codes}");
        return new JsonObject();
    }

    /// <summary>PUT agent/tasks/{guid}/progress.</summary>
    public JsonNode TaskProgress(Req r)
    {
        var t = TaskOf(r.Route("guid"));
        t.LastProgress = r.Body?.DeepClone() as JsonObject;
        return new JsonObject();
    }

    /// <summary>PATCH (merge by propertyKey) or PUT (replace) agent/tasks/{guid}/settings/optional-properties.</summary>
    public JsonNode TaskOptionalProperties(Req r)
    {
        var t = TaskOf(r.Route("guid"));
        var sent = r.Body as JsonArray ?? throw ApiError.BadRequest("Expected a list of optional properties");
        var settings = (JsonObject)t.Served["settings"];
        JsonArray result;
        if (HttpMethods.IsPatch(r.Ctx.Request.Method))
        {
            result = settings["optionalProperties"] as JsonArray ?? new JsonArray();
            foreach (var p in sent.OfType<JsonObject>())
            {
                var key = p.Str("propertyKey");
                var existing = result.OfType<JsonObject>().FirstOrDefault(x => x.Str("propertyKey") == key);
                if (existing != null)
                {
                    result.Remove(existing);
                }

                result.Add(p.DeepClone());
            }

            result = (JsonArray)result.DeepClone();
        }
        else
        {
            result = (JsonArray)sent.DeepClone();
        }

        settings["optionalProperties"] = result;
        _s.OptionalProperties[EntityKey(t.Served)] = (JsonArray)result.DeepClone();
        return new JsonObject();
    }

    /// <summary>POST agent/tasks/{guid}/convert-to-force-full-backup.</summary>
    public JsonNode ConvertToFullBackup(Req r)
    {
        var t = TaskOf(r.Route("guid"));
        var options = t.Served["taskOptions"] as JsonObject;
        if (options == null)
        {
            t.Served["taskOptions"] = options = new JsonObject();
        }

        options["forceFullBackup"] = true;
        _s.OptionalProperties.Remove(EntityKey(t.Served));
        Log($"task {t.Guid} converted to a full backup");
        return new JsonObject();
    }

    /// <summary>The protected entity of a task (user, site, teams, group) is known to the server as well.</summary>
    private void SeedEntities(JsonObject task)
    {
        var settings = task.Get("settings");
        if (settings.Get("user") is JsonObject u && (u.Str("guid") != null || u.Str("externalSourceId") != null))
        {
            UpsertEntity("tallatixuser", (JsonObject)u.DeepClone(), onlyIfNew: true);
        }

        if (settings.Get("site") is JsonObject s && (s.Str("guid") != null || s.Str("externalSourceId") != null))
        {
            UpsertEntity("site", (JsonObject)s.DeepClone(), onlyIfNew: true);
        }

        if (settings.Get("teams") is JsonObject tm && (tm.Str("guid") != null || tm.Str("externalSourceId") != null))
        {
            UpsertEntity("teams", (JsonObject)tm.DeepClone(), onlyIfNew: true);
        }

        if (settings.Get("group") is JsonObject g && (g.Str("guid") != null || g.Str("externalSourceId") != null))
        {
            UpsertEntity("group", (JsonObject)g.DeepClone(), onlyIfNew: true);
        }
    }
}
