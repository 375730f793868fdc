// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// Start: https on localhost:<port> with a self-signed certificate made at start, the calls the agent
// makes of its management server, and a JSON-lines record of the calls that carry task state, progress, metadata,
// optional properties, ready-to-store and the protected entities of an import.

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudServer;

Options options;
try
{
    options = Options.Parse(args);
}
catch (Exception e) when (e is ArgumentException or FormatException)
{
    Console.Error.WriteLine(e.Message);
    return 2;
}

var api = new Api(options);
var recorder = new Recorder(options.RecordFile);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = SelfSignedCertificate.Create();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    if (options.Bind == null)
    {
        k.ListenLocalhost(options.Port, l => l.UseHttps(certificate));
    }
    else
    {
        k.Listen(IPAddress.Parse(options.Bind), options.Port, l => l.UseHttps(certificate));
    }
});

var app = builder.Build();

void Map(string method, string pattern, Func<Req, object> handler, bool auth = true, bool record = false)
{
    app.MapMethods("/api/" + pattern, new[] { method }, (RequestDelegate)(ctx => Handle(ctx, handler, auth, record)));
}

async Task Handle(HttpContext ctx, Func<Req, object> handler, bool auth, bool record)
{
    byte[] raw;
    using (var ms = new MemoryStream())
    {
        await ctx.Request.Body.CopyToAsync(ms);
        raw = ms.ToArray();
    }

    JsonNode body = null;
    var text = raw.Length > 0 ? Encoding.UTF8.GetString(raw) : null;
    try
    {
        body = J.Parse(text);
    }
    catch (JsonException)
    {
        // not JSON: the handler sees Body null and Raw
    }

    var status = 200;
    try
    {
        string agentGuid = null;
        if (auth)
        {
            agentGuid = api.Authenticate(ctx.Request.Headers.Authorization.ToString());
            if (agentGuid == null)
            {
                throw new ApiError(401, ApiError.Unauthorized, "Missing or invalid bearer token");
            }
        }

        var req = new Req { Ctx = ctx, Raw = raw, Body = body, AgentGuid = agentGuid };
        var result = api.Locked(() => handler(req), changes: !HttpMethods.IsGet(ctx.Request.Method));
        if (result is RawAnswer rawAnswer)
        {
            ctx.Response.ContentType = rawAnswer.ContentType;
            await ctx.Response.Body.WriteAsync(rawAnswer.Bytes);
        }
        else
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync((result as JsonNode)?.Text() ?? "{}");
        }
    }
    catch (ApiError e)
    {
        status = e.Status;
        await WriteError(ctx, e.Status, e.Code, e.Message, "");
    }
    catch (Exception e)
    {
        status = 400;
        await WriteError(ctx, 400, ApiError.UnexpectedError, e.Message, e.StackTrace?.Split('\n').FirstOrDefault()?.Trim() ?? "");
        api.Log($"{ctx.Request.Method} {ctx.Request.Path}: {e}");
    }
    finally
    {
        if (record)
        {
            recorder.Write(ctx, status, body, text);
        }

        if (!options.Quiet)
        {
            api.Log($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {status}");
        }
    }
}

static Task WriteError(HttpContext ctx, int status, int code, string message, string stackTop)
{
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    return ctx.Response.WriteAsync(ApiError.Body(code, message, message, stackTop).Text());
}

// ---- agents, login, configuration
Map("POST", "agent/agents", api.Register, auth: false);
Map("POST", "agent/auth/login", api.Login, auth: false);
Map("PUT", "agent/agents/{guid}", api.UpdateAgent);
Map("POST", "agent/agents/{guid}/reset", api.ResetAgent);
Map("POST", "agent/agents/{guid}/heartbeat", api.Heartbeat);
Map("GET", "agent/agents/{guid}/agent-config", api.AgentConfig);
Map("GET", "agent/version", api.ServerVersion);

// ---- services and features
Map("GET", "agent/services", api.GetServices);
Map("POST", "agent/services", api.PostService);
Map("GET", "agent/services/{guid}", api.GetService);
Map("PUT", "agent/services/{guid}", api.PutService);
Map("POST", "agent/service-features", api.PostFeature);
Map("PUT", "agent/service-features/{guid}", api.PutFeature);
Map("DELETE", "agent/service-features/{guid}", api.DeleteFeature);

// ---- tasks
Map("GET", "agent/tasks/next", api.NextTask);
Map("PUT", "agent/tasks/{guid}/progress", api.TaskProgress, record: true);
Map("PUT", "agent/tasks/{guid}/state", api.TaskState, record: true);
Map("PATCH", "agent/tasks/{guid}/settings/optional-properties", api.TaskOptionalProperties, record: true);
Map("PUT", "agent/tasks/{guid}/settings/optional-properties", api.TaskOptionalProperties, record: true);
Map("POST", "agent/tasks/{guid}/convert-to-force-full-backup", api.ConvertToFullBackup, record: true);

// ---- protected objects
const string po = "agent/protected-objects";
Map("POST", $"{po}/file/metadata", api.PostFileMetadata, record: true);
Map("POST", $"{po}/dir/metadata", api.PostDirMetadata, record: true);
Map("POST", $"{po}/ready-to-store", api.ReadyToStore, record: true);
Map("POST", $"{po}/restore", api.Restore, record: true);
Map("POST", $"{po}/restore-finished", api.RestoreFinished, record: true);
Map("GET", $"{po}/external-source-id/{{id}}", api.GetByExternalId);
Map("DELETE", $"{po}/external-source-id/{{id}}", api.DeleteByExternalId, record: true);
Map("PUT", $"{po}/external-source-id/{{id}}/preview", api.PutPreviewByExternalId);
Map("GET", $"{po}/{{poGuid}}", api.GetObject);
Map("PATCH", $"{po}/{{poGuid}}", api.PatchObject, record: true);
Map("DELETE", $"{po}/{{poGuid}}", api.DeleteObject, record: true);
Map("DELETE", $"{po}/{{poGuid}}/async", api.DeleteObjectAsync, record: true);
Map("GET", $"{po}/{{poGuid}}/children", api.GetChildren);
Map("GET", $"{po}/{{poGuid}}/children-with-versions", api.GetChildrenWithVersions);
Map("GET", $"{po}/{{poGuid}}/count-recursive", api.CountRecursive);
Map("GET", $"{po}/{{poGuid}}/event-occurrence", api.EventOccurrences);
Map("GET", $"{po}/{{poGuid}}/with-directory", api.GetWithDirectory);
Map("PUT", $"{po}/{{poGuid}}/data-verification-status", api.DataVerificationStatus, record: true);
Map("GET", $"{po}/{{poGuid}}/preview", api.GetPreview);
Map("PUT", $"{po}/{{poGuid}}/preview", api.PutPreview);
Map("GET", "agent/async-job/{id}", api.AsyncJob);

// ---- protected entities (import)
const string pe = "agent/protected-entity";
Map("POST", $"{pe}/tallatixuser", r => api.PostEntities(r, "tallatixuser"), record: true);
Map("POST", $"{pe}/group", r => api.PostEntities(r, "group"), record: true);
Map("POST", $"{pe}/teams", r => api.PostEntities(r, "teams"), record: true);
Map("POST", $"{pe}/site", r => api.PostEntities(r, "site"), record: true);
Map("POST", $"{pe}/site/metadata", r => api.PostEntityMetadata(r, "site"), record: true);
Map("POST", $"{pe}/teams/metadata", r => api.PostEntityMetadata(r, "teams"), record: true);
Map("POST", $"{pe}/group/metadata", r => api.PostEntityMetadata(r, "group"), record: true);
Map("GET", $"{pe}/site/{{guid}}/metadata", r => api.GetEntityMetadata(r, "site"));
Map("GET", $"{pe}/teams/{{guid}}/metadata", r => api.GetEntityMetadata(r, "teams"));
Map("GET", "protected-entity/tallatixuser/{guid}", api.GetUser);
Map("GET", $"{pe}/tallatixuser/{{guid}}", api.GetUser);

// ---- unprotected objects
Map("GET", "agent/unprotected-objects", api.GetUnprotected);
Map("POST", "agent/unprotected-objects", api.PostUnprotected);
Map("DELETE", "agent/unprotected-objects", api.DeleteUnprotected);

// ---- for a test or a person (not called by the agent)
app.MapGet("/standin/state", (RequestDelegate)(ctx => Handle(ctx, api.Dump, auth: false, record: false)));

app.MapFallback((RequestDelegate)(async ctx =>
{
    api.Log($"NOT SERVED: {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString}");
    await WriteError(ctx, 404, ApiError.NotFound, $"The stand-in does not serve {ctx.Request.Method} {ctx.Request.Path}", "");
}));

// State file: saved at most once a second while something changed, and at the end.
var saver = new Timer(_ => api.SaveIfDirty(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
app.Lifetime.ApplicationStopping.Register(api.SaveIfDirty);

recorder.Start(options);
api.Log($"listening on https://{options.Bind ?? "localhost"}:{options.Port} (self-signed certificate {certificate.Thumbprint}); " +
        $"tasks {options.TasksFile ?? "(none)"}; record {Path.GetFullPath(options.RecordFile)}; state {options.StateFile ?? "(memory only)"}");
app.Run();
saver.Dispose();
api.SaveIfDirty();
return 0;

internal static class SelfSignedCertificate
{
    public static X509Certificate2 Create()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName(Environment.MachineName);
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // A certificate with an ephemeral key does not work with SslStream everywhere; a PKCS#12 round trip gives it a stored key.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>
/// The record file: one JSON object per line, {"time","method","path","query"?,"taskGuid"?,"status","body"}.
/// Each start appends a first line {"time","event":"start","note"} that says what the file is.
/// </summary>
internal sealed class Recorder
{
    private readonly object _sync = new();
    private readonly string _path;

    public Recorder(string path)
    {
        _path = path;
    }

    public void Start(Options o)
    {
        Append(new JsonObject
        {
            ["time"] = DateTimeOffset.UtcNow.ToString("O"),
            ["event"] = "start",
            ["note"] = "Record of the agent's calls to the management-server stand-in (stubs/CloudServer), not the real server: " +
                       "task state, progress, optional properties, metadata, ready-to-store and protected-entity calls, one JSON object a line.",
            ["tasks"] = o.TasksFile,
            ["state"] = o.StateFile
        });
    }

    public void Write(HttpContext ctx, int status, JsonNode body, string text)
    {
        var line = new JsonObject
        {
            ["time"] = DateTimeOffset.UtcNow.ToString("O"),
            ["method"] = ctx.Request.Method,
            ["path"] = ctx.Request.Path.ToString()
        };
        if (ctx.Request.QueryString.HasValue)
        {
            line["query"] = ctx.Request.QueryString.ToString();
        }

        var task = ctx.Request.Headers["JalveBex-task-guid"].ToString();
        if (!string.IsNullOrEmpty(task))
        {
            line["taskGuid"] = task;
        }

        line["status"] = status;
        line["body"] = body?.DeepClone() ?? (text == null ? null : JsonValue.Create(text));
        Append(line);
    }

    private void Append(JsonObject line)
    {
        lock (_sync)
        {
            File.AppendAllText(_path, line.Text() + "\n");
        }
    }
}
