// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Microsoft Graph on https://graph.microsoft.com/{v1.0|beta}/...: one entry point that checks the bearer token and
// dispatches to the routes the area files register (GraphUsersEndpoints, GraphDriveEndpoints, GraphSiteEndpoints...).
// JSON batching ($batch) runs each sub-request through the same routes. Errors have Graph's shape:
// {"error":{"code":"Request_ResourceNotFound","message":"...","innerError":{...}}}.
// Drive paths "root:/a/b:" and "items/{id}:/a:" are rewritten to ".../itemByPath/{a%2Fb}" before matching.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using M365.Store;
using Microsoft.AspNetCore.Http.Features;

namespace M365.Endpoints;

public delegate Task GraphHandler(GraphRequest request);

/// <summary>One Graph request (or one sub-request of a batch) as the area files see it.</summary>
public sealed class GraphRequest
{
    internal GraphRequest(HttpContext http, TenantStore store, string version, Dictionary<string, string> values, TokenService.Claims claims)
    {
        Http = http;
        Store = store;
        Version = version;
        Values = values;
        Claims = claims;
    }

    public HttpContext Http { get; }
    public TenantStore Store { get; }
    /// <summary>v1.0 or beta.</summary>
    public string Version { get; }
    public TokenService.Claims Claims { get; }
    public IReadOnlyDictionary<string, string> Values { get; }

    /// <summary>A route value ({name} of the template), URL-decoded.</summary>
    public string this[string name] => Values.TryGetValue(name, out var value) ? value : null;

    public string BaseUrl => $"https://graph.microsoft.com/{Version}";

    /// <summary>A query option, given with or without its '$' ($select, $top, $filter...).</summary>
    public string Query(string name)
    {
        foreach (var (key, value) in Http.Request.Query)
        {
            if (string.Equals(key.TrimStart('$'), name.TrimStart('$'), StringComparison.OrdinalIgnoreCase))
            {
                return value.ToString();
            }
        }

        return null;
    }

    public async Task<JsonObject> BodyAsync()
    {
        using var reader = new StreamReader(Http.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }

        try
        {
            return JsonNode.Parse(text) as JsonObject ?? throw new GraphException(400, "BadRequest", "The request body must be a JSON object.");
        }
        catch (JsonException e)
        {
            throw new GraphException(400, "BadRequest", "Unable to read JSON request payload. " + e.Message);
        }
    }

    public async Task<byte[]> BodyBytesAsync()
    {
        using var memory = new MemoryStream();
        await Http.Request.Body.CopyToAsync(memory);
        return memory.ToArray();
    }

    public Task Json(JsonNode body, int status = 200)
    {
        Http.Response.StatusCode = status;
        Http.Response.ContentType = "application/json; odata.metadata=minimal; odata.streaming=true; IEEE754Compatible=false; charset=utf-8";
        return Http.Response.WriteAsync(body?.ToJsonString() ?? "{}");
    }

    public Task NoContent()
    {
        Http.Response.StatusCode = 204;
        return Task.CompletedTask;
    }

    public async Task Bytes(byte[] content, string contentType, int status = 200)
    {
        Http.Response.StatusCode = status;
        Http.Response.ContentType = contentType ?? "application/octet-stream";
        Http.Response.ContentLength = content.Length;
        await Http.Response.Body.WriteAsync(content);
    }

    public Task Error(int status, string code, string message) => WriteError(Http, status, code, message);

    /// <summary>The object with only the properties named in $select and its id (all of them without $select).</summary>
    public JsonObject Select(JsonObject full)
    {
        var select = Query("select");
        if (string.IsNullOrEmpty(select))
        {
            return full;
        }

        var names = select.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new JsonObject();
        foreach (var (key, value) in full)
        {
            // Graph always gives the id (and the annotations) of an entity.
            if (key.StartsWith('@') || key == "id" || names.Any(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase)))
            {
                result[key] = value?.DeepClone();
            }
        }

        return result;
    }

    /// <summary>
    /// One page of a collection: $top (at most the tenant's page size unless $top asks for more, up to 999) and
    /// an @odata.nextLink that carries the position in $skiptoken.
    /// </summary>
    public JsonObject Page(IReadOnlyList<JsonObject> all, string context, int? defaultPageSize = null)
    {
        // Only $top, $skiptoken and $select (through Select) shape the page here. Unlike Graph,
        // this stub ignores $filter, $orderby, $count and $search, so the whole collection is
        // paged in the order the handler gives.
        var top = int.TryParse(Query("top"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? Math.Clamp(t, 1, 999) : defaultPageSize ?? Store.GraphPageSize;
        var skip = 0;
        var token = Query("skiptoken");
        if (!string.IsNullOrEmpty(token))
        {
            try
            {
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(token));
                var parts = text.Split(':');
                if (parts.Length != 3 || parts[0] != Store.Epoch)
                {
                    throw new FormatException();
                }

                skip = int.Parse(parts[1], CultureInfo.InvariantCulture);
                top = int.Parse(parts[2], CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                throw new GraphException(400, "BadRequest", "The $skiptoken is invalid or expired.");
            }
        }

        var page = new JsonArray(all.Skip(skip).Take(top).Select(o => (JsonNode)Select(o)).ToArray());
        var result = new JsonObject { ["@odata.context"] = $"{BaseUrl}/$metadata#{context}" };
        if (skip + top < all.Count)
        {
            var next = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Store.Epoch}:{skip + top}:{top}"));
            var query = Http.Request.Query
                .Where(q => !string.Equals(q.Key.TrimStart('$'), "skiptoken", StringComparison.OrdinalIgnoreCase) && !string.Equals(q.Key.TrimStart('$'), "top", StringComparison.OrdinalIgnoreCase))
                .Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}")
                .Append($"$skiptoken={Uri.EscapeDataString(next)}");
            result["@odata.nextLink"] = $"https://graph.microsoft.com{Http.Request.Path}?{string.Join("&", query)}";
        }

        result["value"] = page;
        return result;
    }

    internal static Task WriteError(HttpContext http, int status, string code, string message)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/json";
        var body = new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["innerError"] = new JsonObject
                {
                    ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
                    ["request-id"] = http.Response.Headers["request-id"].ToString(),
                    ["client-request-id"] = http.Response.Headers["client-request-id"].ToString(),
                },
            },
        };
        return http.Response.WriteAsync(body.ToJsonString());
    }
}

/// <summary>Thrown by a handler to answer with a Graph error.</summary>
public sealed class GraphException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class GraphRouter(TenantStore store, TokenService tokens)
{
    private sealed record Route(string Method, string[] Segments, GraphHandler Handler, int Order);

    private readonly List<Route> _routes = new();

    public TenantStore Store => store;

    /// <summary>Adds a route: a template of literal segments, {name} and a last {*rest}, below /v1.0 and /beta.</summary>
    public void Map(string method, string template, GraphHandler handler) =>
        _routes.Add(new Route(method.ToUpperInvariant(), template.Trim('/').Split('/'), handler, _routes.Count));

    public void Get(string template, GraphHandler handler) => Map("GET", template, handler);
    public void Post(string template, GraphHandler handler) => Map("POST", template, handler);
    public void Patch(string template, GraphHandler handler) => Map("PATCH", template, handler);
    public void Put(string template, GraphHandler handler) => Map("PUT", template, handler);
    public void Delete(string template, GraphHandler handler) => Map("DELETE", template, handler);

    /// <summary>The entry point for https://graph.microsoft.com/{version}/{**path}.</summary>
    public async Task HandleAsync(HttpContext http, string version, string path)
    {
        SetRequestIds(http, http.Request.Headers["client-request-id"].ToString());
        var claims = tokens.Validate(http, out var error, TokenService.GraphAudience, TokenService.GraphAppId);
        if (claims == null)
        {
            await GraphRequest.WriteError(http, 401, "InvalidAuthenticationToken", error);
            return;
        }

        await DispatchAsync(http, version, path, claims);
    }

    private async Task DispatchAsync(HttpContext http, string version, string path, TokenService.Claims claims)
    {
        // A function's parameters in the path, as in "delta(token='abc')", are read as its query.
        var normalized = FunctionParameters.Replace(Normalize(path), m =>
        {
            http.Request.QueryString = http.Request.QueryString.Add(m.Groups[2].Value, Uri.UnescapeDataString(m.Groups[3].Value));
            return m.Groups[1].Value;
        });
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var method = http.Request.Method.ToUpperInvariant();
        var candidates = _routes
            .Select(r => (Route: r, Values: Match(r.Segments, segments)))
            .Where(x => x.Values != null)
            .OrderBy(x => x.Route.Segments.Count(s => s.StartsWith('{')))
            .ThenBy(x => x.Route.Order)
            .ToList();
        var match = candidates.FirstOrDefault(c => c.Route.Method == method);
        if (match.Route == null)
        {
            if (candidates.Count > 0)
            {
                await GraphRequest.WriteError(http, 405, "Request_BadRequest", $"Specified HTTP method is not allowed for the request target.");
            }
            else
            {
                Console.WriteLine($"  (Graph: no route for {method} /{version}/{path})");
                await GraphRequest.WriteError(http, 400, "BadRequest",
                    $"Resource not found for the segment '{segments.LastOrDefault() ?? string.Empty}'.");
            }

            return;
        }

        var request = new GraphRequest(http, store, version, match.Values, claims);
        try
        {
            await match.Route.Handler(request);
        }
        catch (GraphException e)
        {
            await request.Error(e.Status, e.Code, e.Message);
        }
        catch (StoreException e)
        {
            await request.Error(e.Code.StartsWith("Error", StringComparison.Ordinal) ? 400 : 409, e.Code, e.Message);
        }
    }

    /// <summary>POST /$batch: the sub-requests in order of dependency, each answered by id.</summary>
    internal async Task BatchAsync(GraphRequest batch)
    {
        var body = await batch.BodyAsync();
        if (body["requests"] is not JsonArray requests)
        {
            throw new GraphException(400, "BadRequest", "Invalid batch payload format.");
        }

        if (requests.Count > 20)
        {
            throw new GraphException(400, "BadRequest", "The number of batch requests exceeds the maximum of 20.");
        }

        var ids = new HashSet<string>();
        foreach (var r in requests)
        {
            if (!ids.Add((string)r?["id"] ?? string.Empty))
            {
                throw new GraphException(400, "BadRequest", "Batch request ids must be unique and not empty.");
            }
        }

        var statuses = new Dictionary<string, int>();
        var responses = new JsonArray();
        // Sub-requests run one at a time in the order they are listed. A dependsOn that names a
        // request later in the list therefore finds no status yet and gets 424, whereas real Graph
        // may run independent sub-requests in parallel.
        foreach (var node in requests)
        {
            var r = node!.AsObject();
            var id = (string)r["id"];
            var dependsOn = (r["dependsOn"] as JsonArray)?.Select(d => (string)d).ToList() ?? new List<string>();
            JsonObject response;
            if (dependsOn.Any(d => !statuses.TryGetValue(d, out var s) || s >= 400))
            {
                response = new JsonObject
                {
                    ["id"] = id,
                    ["status"] = 424,
                    ["body"] = new JsonObject { ["error"] = new JsonObject { ["code"] = "FailedDependency", ["message"] = "A dependent request failed." } },
                };
            }
            else
            {
                response = await RunSubRequestAsync(batch, id, r);
            }

            statuses[id] = (int)response["status"];
            responses.Add(response);
        }

        await batch.Json(new JsonObject { ["responses"] = responses });
    }

    private async Task<JsonObject> RunSubRequestAsync(GraphRequest batch, string id, JsonObject r)
    {
        var url = (string)r["url"] ?? string.Empty;
        // A relative URL ("/users/x" or "users/x"), or an absolute one on this host and version.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.Ordinal))
        {
            url = absolute.PathAndQuery;
            var prefix = "/" + batch.Version + "/";
            if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(prefix.Length - 1);
            }
        }

        var query = string.Empty;
        var q = url.IndexOf('?');
        if (q >= 0)
        {
            query = url.Substring(q);
            url = url.Substring(0, q);
        }

        var sub = new DefaultHttpContext { RequestServices = batch.Http.RequestServices };
        sub.Request.Method = ((string)r["method"] ?? "GET").ToUpperInvariant();
        sub.Request.Scheme = "https";
        sub.Request.Host = new HostString("graph.microsoft.com");
        sub.Request.Path = "/" + batch.Version + "/" + url.TrimStart('/');
        sub.Request.QueryString = new QueryString(query);
        if (r["headers"] is JsonObject headers)
        {
            foreach (var (name, value) in headers)
            {
                sub.Request.Headers[name] = (string)value;
            }
        }

        if (r["body"] is JsonNode requestBody)
        {
            var bytes = requestBody is JsonValue v && v.TryGetValue<string>(out var base64) && sub.Request.ContentType?.StartsWith("application/json") != true
                ? Convert.FromBase64String(base64)
                : Encoding.UTF8.GetBytes(requestBody.ToJsonString());
            sub.Request.Body = new MemoryStream(bytes);
            sub.Request.ContentLength = bytes.Length;
            sub.Request.ContentType ??= "application/json";
        }

        var output = new MemoryStream();
        sub.Features.Set<IHttpResponseBodyFeature>(new StreamResponseBodyFeature(output));
        SetRequestIds(sub, null);
        await DispatchAsync(sub, batch.Version, url.TrimStart('/'), batch.Claims);

        var responseHeaders = new JsonObject();
        foreach (var (name, value) in sub.Response.Headers)
        {
            responseHeaders[name] = value.ToString();
        }

        if (sub.Response.ContentType != null)
        {
            responseHeaders["Content-Type"] = sub.Response.ContentType;
        }

        var response = new JsonObject { ["id"] = id, ["status"] = sub.Response.StatusCode, ["headers"] = responseHeaders };
        var content = output.ToArray();
        if (content.Length > 0)
        {
            response["body"] = sub.Response.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true
                ? JsonNode.Parse(content)
                : JsonValue.Create(Convert.ToBase64String(content));
        }

        return response;
    }

    private static void SetRequestIds(HttpContext http, string clientRequestId)
    {
        http.Response.Headers["request-id"] = Guid.NewGuid().ToString();
        http.Response.Headers["client-request-id"] = string.IsNullOrEmpty(clientRequestId) ? Guid.NewGuid().ToString() : clientRequestId;
    }

    private static readonly Regex ItemPath = new(@"/(root|items/[^/:]+):(/[^:]*)(:?)", RegexOptions.Compiled);
    private static readonly Regex SitePath = new(@"^/sites/([^/:,]+):(/[^:]*)(:?)", RegexOptions.Compiled);

    /// <summary>
    /// ".../root:/a/b.txt:/content" -> ".../root/itemByPath/a%2Fb.txt/content";
    /// "sites/{host}:/sites/x:/lists" -> "sites/byPath/{host}/sites%2Fx/lists".
    /// </summary>
    private static readonly Regex FunctionParameters = new(@"(\w+)\((\w+)='([^']*)'\)");

    private static string Normalize(string path)
    {
        path = "/" + (path ?? string.Empty).TrimStart('/');
        path = SitePath.Replace(path, m => $"/sites/byPath/{m.Groups[1].Value}/{Uri.EscapeDataString(Uri.UnescapeDataString(m.Groups[2].Value).Trim('/'))}");
        path = ItemPath.Replace(path, m =>
        {
            var inner = Uri.UnescapeDataString(m.Groups[2].Value).Trim('/');
            return $"/{m.Groups[1].Value}/itemByPath/{Uri.EscapeDataString(inner)}";
        });
        // Functions may be named with their namespace, as the v4 SDK does ("root/microsoft.graph.delta").
        return path.TrimEnd(':').Replace("/microsoft.graph.", "/", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> Match(string[] template, string[] segments)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var n = 0; n < template.Length; n++)
        {
            var t = template[n];
            if (t.StartsWith("{*", StringComparison.Ordinal))
            {
                values[t.Trim('{', '}', '*')] = string.Join("/", segments.Skip(n).Select(Uri.UnescapeDataString));
                return values;
            }

            if (n >= segments.Length)
            {
                return null;
            }

            var segment = Uri.UnescapeDataString(segments[n]);
            if (t.StartsWith('{'))
            {
                values[t.Trim('{', '}')] = segment;
            }
            else if (!string.Equals(t, segment, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        return template.Length == segments.Length ? values : null;
    }
}

public static class GraphEndpoints
{
    /// <summary>Maps Graph's host and the routes of every Graph area file.</summary>
    public static GraphRouter MapGraph(this WebApplication app, TenantStore store, TokenService tokens)
    {
        var graph = new GraphRouter(store, tokens);
        graph.Post("$batch", graph.BatchAsync);
        graph.MapGraphUsers();
        graph.MapGraphMail();
        graph.MapGraphContacts();
        graph.MapGraphCalendars();
        graph.MapGraphDrives();
        graph.MapGraphSites();
        graph.MapGraphChats();
        graph.MapGraphTeams();

        // The path is taken from the request (decoded, '%2F' kept) rather than from the route value.
        app.MapMethods("/{version:regex(^(v1\\.0|beta)$)}/{**path}", ["GET", "POST", "PATCH", "PUT", "DELETE"],
                (HttpContext http, string version) => graph.HandleAsync(http, version, http.Request.Path.Value!.Substring(Math.Min(version.Length + 2, http.Request.Path.Value.Length))))
            .RequireHost("graph.microsoft.com");
        return graph;
    }

    /// <summary>Graph's date format.</summary>
    public static string Date(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>An identity set ({"user":{"id","displayName","email"}}) for a user id.</summary>
    public static JsonObject IdentitySet(TenantStore store, string userId)
    {
        var user = store.FindUser(userId);
        return user == null
            ? new JsonObject { ["application"] = new JsonObject { ["displayName"] = "SharePoint App" } }
            : new JsonObject { ["user"] = new JsonObject { ["email"] = user.Mail, ["id"] = user.Id, ["displayName"] = user.DisplayName } };
    }
}
