// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// The calls the agent makes of its management server. Every answer is built from what the agent (or the
// tasks file) stored; the only fixed values are the agent-config numbers and the server version "3.18".

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudServer;

/// <summary>One call as the handlers see it.</summary>
public sealed class Req
{
    public HttpContext Ctx { get; init; }
    public byte[] Raw { get; init; }
    public JsonNode Body { get; init; }
    public string AgentGuid { get; init; }

    public string Route(string name)
    {
        var v = Ctx.Request.RouteValues[name]?.ToString();
        // ASP.NET Core decodes every escape in a path segment except %2F.
        return v?.Replace("%2F", "/").Replace("%2f", "/");
    }

    public string Query(string name)
    {
        var v = Ctx.Request.Query[name];
        return v.Count == 0 ? null : string.Join(",", v.ToArray());
    }

    public string Header(string name)
    {
        var v = Ctx.Request.Headers[name];
        return v.Count == 0 ? null : v.ToString();
    }

    public string TaskGuid => Header("JalveBex-task-guid");
}

/// <summary>An answer that is not JSON (preview bytes).</summary>
public sealed record RawAnswer(byte[] Bytes, string ContentType);

public sealed partial class Api
{
    private static readonly HashSet<string> FinalStates = new(StringComparer.OrdinalIgnoreCase) { "COMPLETED", "FAILED", "CANCELLED" };

    private readonly object _sync = new();
    private readonly Options _options;
    private readonly State _s;
    private readonly Jwt _jwt;
    private JsonArray _featureToggles = new();
    private DateTime _tasksFileTime;
    private long _tasksFileLength = -1;
    private volatile bool _dirty;

    public Api(Options options)
    {
        _options = options;
        if (options.StateFile != null && File.Exists(options.StateFile))
        {
            _s = State.Load(options.StateFile);
            Log($"state loaded from {options.StateFile}: {_s.Agents.Count} agent(s), {_s.Tasks.Count} task(s), {_s.Objects.Count} protected object(s)");
        }
        else
        {
            _s = new State();
        }

        _s.JwtKey ??= Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _jwt = new Jwt(Convert.FromBase64String(_s.JwtKey));
        lock (_sync)
        {
            ReloadTasksIfChanged();
        }

        _dirty = true;
    }

    public void Log(string line)
    {
        Console.WriteLine($"[cloudserver {DateTime.Now:HH:mm:ss}] {line}");
    }

    public T Locked<T>(Func<T> f, bool changes)
    {
        lock (_sync)
        {
            var r = f();
            if (changes)
            {
                _dirty = true;
            }

            return r;
        }
    }

    public void SaveIfDirty()
    {
        if (_options.StateFile == null || !_dirty)
        {
            return;
        }

        lock (_sync)
        {
            _dirty = false;
            try
            {
                _s.Save(_options.StateFile);
            }
            catch (Exception e)
            {
                Log($"could not save state to {_options.StateFile}: {e.Message}");
            }
        }
    }

    /// <summary>The agent guid of the bearer token, or null.</summary>
    public string Authenticate(string authorization)
    {
        if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var guid = _jwt.Validate(authorization.Substring(7).Trim());
        lock (_sync)
        {
            return guid != null && _s.Agents.ContainsKey(guid) ? guid : null;
        }
    }

    // ------------------------------------------------------------------ agents

    /// <summary>POST agent/agents (no auth): registers an agent; answers its guid and password.</summary>
    public JsonNode Register(Req r)
    {
        var b = r.Body as JsonObject ?? throw ApiError.BadRequest("Missing agent registration body");
        var name = b.Str("name");
        if (string.IsNullOrEmpty(name))
        {
            throw ApiError.BadRequest("Missing agent name");
        }

        var agent = new AgentRec
        {
            Guid = J.NewGuid(),
            Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Name = name,
            Os = b.Get("os").Clone(),
            Path = b.Str("path"),
            Version = b.Str("version"),
            MacAddress = b.Str("macAddress"),
            ActivationCode = b.Str("activationCode"),
            Services = NameGuidList(b.Get("services")),
            ConfigGuid = J.NewGuid(),
            ConfigUpdateTime = J.NowMs(),
            LastSeen = J.NowMs()
        };
        _s.Agents[agent.Guid] = agent;
        Log($"registered agent '{agent.Name}' {agent.Guid}");
        return J.O(
            ("guid", agent.Guid),
            ("name", agent.Name),
            ("password", agent.Password),
            ("os", agent.Os),
            ("path", agent.Path),
            ("macAddress", agent.MacAddress),
            ("cloudTypes", new JsonArray()));
    }

    /// <summary>POST agent/auth/login (no auth): {guid,password} → {token, agent}.</summary>
    public JsonNode Login(Req r)
    {
        var guid = r.Body.Str("guid");
        var password = r.Body.Str("password");
        if (guid == null || !_s.Agents.TryGetValue(guid, out var agent) || agent.Password != password)
        {
            throw new ApiError(401, ApiError.IncorrectLoginOrPassword, "Incorrect login or password");
        }

        var iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var exp = iat + _options.TokenLifetimeSeconds;
        agent.LastSeen = J.NowMs();
        return J.O(("token", _jwt.Create(agent.Guid, iat, exp)), ("agent", AgentDetails(agent)));
    }

    /// <summary>PUT agent/agents/{guid}: the agent's own details after the service sync.</summary>
    public JsonNode UpdateAgent(Req r)
    {
        var agent = AgentOf(r.Route("guid"));
        var b = r.Body as JsonObject ?? throw ApiError.BadRequest("Missing agent body");
        agent.Name = b.Str("name") ?? agent.Name;
        if (b.Get("os") != null)
        {
            agent.Os = b.Get("os").Clone();
        }

        agent.Path = b.Str("path") ?? agent.Path;
        agent.Version = b.Str("version") ?? agent.Version;
        agent.MacAddress = b.Str("macAddress") ?? agent.MacAddress;
        if (b.Get("services") != null)
        {
            agent.Services = NameGuidList(b.Get("services"));
        }

        return AgentDetails(agent);
    }

    /// <summary>POST agent/agents/{guid}/reset: the agent says it is starting.</summary>
    public JsonNode ResetAgent(Req r)
    {
        var agent = AgentOf(r.Route("guid"));
        agent.LastSeen = J.NowMs();
        return new JsonObject();
    }

    public JsonNode Heartbeat(Req r)
    {
        var agent = AgentOf(r.Route("guid"));
        agent.LastSeen = J.NowMs();
        return J.O(("agentConfigUpdateTime", agent.ConfigUpdateTime));
    }

    public JsonNode AgentConfig(Req r) => AgentConfigOf(AgentOf(r.Route("guid")));

    public JsonNode ServerVersion(Req r) => J.O(("value", "3.18"));

    private AgentRec AgentOf(string guid)
    {
        return guid != null && _s.Agents.TryGetValue(guid, out var a) ? a : throw ApiError.Missing($"agent {guid}");
    }

    private JsonObject AgentDetails(AgentRec a)
    {
        return J.O(
            ("active", true),
            ("guid", a.Guid),
            ("name", a.Name),
            ("os", a.Os),
            ("path", a.Path),
            ("version", a.Version),
            ("macAddress", a.MacAddress),
            ("services", a.Services),
            ("agentConfig", AgentConfigOf(a)));
    }

    /// <summary>The remote agent config, with fixed numbers.</summary>
    private static JsonObject AgentConfigOf(AgentRec a)
    {
        return new JsonObject
        {
            ["name"] = a.Name,
            ["guid"] = a.ConfigGuid,
            ["UpdateTime"] = a.ConfigUpdateTime,
            ["HeartbeatInterval"] = 60,
            ["jobsConfig"] = new JsonObject { ["concurrencySize"] = 1 },
            ["logsConfig"] = new JsonObject { ["level"] = "debug", ["console"] = true },
            ["tasksConfig"] = new JsonObject
            {
                ["retries"] = 5,
                ["concurrencySize"] = 5,
                ["timeoutConfig"] = new JsonObject { ["overall"] = 660, ["request"] = 100 }
            }
        };
    }

    private static JsonArray NameGuidList(JsonNode node)
    {
        var result = new JsonArray();
        if (node is JsonArray a)
        {
            foreach (var i in a)
            {
                result.Add(J.O(("guid", i.Str("guid")), ("name", i.Str("name"))));
            }
        }

        return result;
    }

    // ------------------------------------------------------------------ services and features

    public JsonNode GetServices(Req r) => J.Arr(_s.Services.Select(ServiceRecord));

    public JsonNode GetService(Req r) => ServiceRecord(ServiceOf(r.Route("guid")));

    /// <summary>POST agent/services {name, version, settingKeys}: keeps it (one record per name).</summary>
    public JsonNode PostService(Req r)
    {
        var name = r.Body.Str("name");
        if (string.IsNullOrEmpty(name))
        {
            throw ApiError.BadRequest("Missing service name");
        }

        var svc = _s.Services.FirstOrDefault(x => x.Name == name);
        if (svc == null)
        {
            svc = new ServiceRec { Guid = J.NewGuid(), Name = name };
            _s.Services.Add(svc);
            Log($"service '{name}' registered as {svc.Guid}");
        }

        UpdateService(svc, r.Body);
        return ServiceRecord(svc);
    }

    public JsonNode PutService(Req r)
    {
        var svc = ServiceOf(r.Route("guid"));
        svc.Name = r.Body.Str("name") ?? svc.Name;
        UpdateService(svc, r.Body);
        return ServiceRecord(svc);
    }

    public JsonNode PostFeature(Req r)
    {
        var name = r.Body.Str("name");
        if (string.IsNullOrEmpty(name))
        {
            throw ApiError.BadRequest("Missing feature name");
        }

        var serviceGuid = r.Body.Get("service").Str("guid");
        var serviceName = r.Body.Get("service").Str("name");
        var svc = _s.Services.FirstOrDefault(x => x.Guid == serviceGuid) ?? _s.Services.FirstOrDefault(x => x.Name == serviceName)
                  ?? throw ApiError.Missing($"service {serviceGuid} '{serviceName}'");
        var f = _s.Features.FirstOrDefault(x => x.ServiceGuid == svc.Guid && x.Name == name);
        if (f == null)
        {
            f = new FeatureRec { Guid = J.NewGuid(), Name = name, ServiceGuid = svc.Guid };
            _s.Features.Add(f);
            Log($"feature '{name}' of '{svc.Name}' registered as {f.Guid}");
        }

        UpdateFeature(f, r.Body);
        return FeatureRecord(f);
    }

    public JsonNode PutFeature(Req r)
    {
        var f = FeatureOf(r.Route("guid"));
        f.Name = r.Body.Str("name") ?? f.Name;
        UpdateFeature(f, r.Body);
        return FeatureRecord(f);
    }

    public JsonNode DeleteFeature(Req r)
    {
        var f = FeatureOf(r.Route("guid"));
        _s.Features.Remove(f);
        Log($"feature '{f.Name}' {f.Guid} removed");
        return FeatureRecord(f);
    }

    private ServiceRec ServiceOf(string guid) =>
        _s.Services.FirstOrDefault(x => x.Guid == guid) ?? throw ApiError.Missing($"service {guid}");

    private FeatureRec FeatureOf(string guid) =>
        _s.Features.FirstOrDefault(x => x.Guid == guid) ?? throw ApiError.Missing($"service feature {guid}");

    private static void UpdateService(ServiceRec svc, JsonNode body)
    {
        svc.Version = body.Str("version") ?? svc.Version;
        if (body.Get("settingKeys") is JsonArray keys)
        {
            var old = svc.SettingKeys;
            svc.SettingKeys = new JsonArray();
            foreach (var k in keys.OfType<JsonObject>())
            {
                var copy = (JsonObject)k.DeepClone();
                var same = old.OfType<JsonObject>().FirstOrDefault(o => o.Str("name") == copy.Str("name"));
                copy["guid"] = same?.Str("guid") ?? J.NewGuid();
                svc.SettingKeys.Add(copy);
            }
        }
    }

    private static void UpdateFeature(FeatureRec f, JsonNode body)
    {
        f.RequiresRequestParameters = body.Bool("requiresRequestParameters") ?? f.RequiresRequestParameters;
        if (body.Get("requestParameterKeys") is JsonArray keys)
        {
            f.RequestParameterKeys = (JsonArray)keys.DeepClone();
        }
    }

    private JsonObject ServiceRecord(ServiceRec svc)
    {
        return J.O(
            ("guid", svc.Guid),
            ("name", svc.Name),
            ("version", svc.Version),
            ("features", J.Arr(_s.Features.Where(f => f.ServiceGuid == svc.Guid).Select(f => (JsonNode)J.O(("guid", f.Guid), ("name", f.Name))))),
            ("settingKeys", svc.SettingKeys));
    }

    private JsonObject FeatureRecord(FeatureRec f)
    {
        var svc = _s.Services.FirstOrDefault(x => x.Guid == f.ServiceGuid);
        return J.O(
            ("guid", f.Guid),
            ("name", f.Name),
            ("policyKeys", new JsonArray()),
            ("requestParameterKeys", f.RequestParameterKeys),
            ("requiresRequestParameters", f.RequiresRequestParameters),
            ("service", svc == null ? null : J.O(("guid", svc.Guid), ("name", svc.Name))));
    }
}
