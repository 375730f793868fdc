// Stand-in for Microsoft 365 (Graph, EWS, tokens) for running and testing the agent here; not the real service.
// Start:  dotnet run --project stubs/M365 -- stubs/M365/sample-tenant.json [--port 443] [--certs <dir>]
// (after stubs/M365/setup.sh has made the certificate, trusted its CA and mapped the hosts to 127.0.0.1).
// It listens on https://127.0.0.1:443 and tells the hosts apart by name: login.microsoftonline.com and
// accounts.accesscontrol.windows.net (tokens), graph.microsoft.com (Graph), outlook.office365.com (EWS),
// <tenant>.sharepoint.com / -admin / -my (SharePoint: downloads here, CSOM in its own file).
using System.Net;
using System.Security.Cryptography.X509Certificates;
using M365.Endpoints;
using M365.Store;

var positional = new List<string>();
var port = 443;
string certs = null;
for (var n = 0; n < args.Length; n++)
{
    switch (args[n])
    {
        case "--port":
            port = int.Parse(args[++n], System.Globalization.CultureInfo.InvariantCulture);
            break;
        case "--certs":
            certs = args[++n];
            break;
        default:
            positional.Add(args[n]);
            break;
    }
}

if (positional.Count != 1)
{
    Console.Error.WriteLine("usage: M365 <tenant.json> [--port 443] [--certs <dir with m365.crt and m365.key>]");
    return 2;
}

var store = TenantStore.Load(positional[0]);
certs ??= Environment.GetEnvironmentVariable("M365_CERTS") ?? FindCerts();
if (certs == null || !File.Exists(Path.Combine(certs, "m365.crt")))
{
    Console.Error.WriteLine("No certificate found: run stubs/M365/setup.sh first (it writes stubs/M365/certs/m365.crt and m365.key), or give --certs.");
    return 2;
}

var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certs, "m365.crt"), Path.Combine(certs, "m365.key"));

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
    kestrel.Limits.MaxRequestBodySize = 200 * 1024 * 1024;
});
builder.Services.AddRouting();
var app = builder.Build();

// One line per request, so a run shows what the agent asked for.
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} https://{context.Request.Host}{context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

var tokens = new TokenService(store);
app.MapTokens(store, tokens);
app.MapGraph(store, tokens);
app.MapEws(store, tokens);
app.MapMailImport(store);
app.MapDriveDownloads(store);
app.MapUploadSessions(store);
// SharePoint CSOM (SharePointClientEndpoints.cs), answering from the tenant through SharePointClientStore.cs.
app.MapSharePointClient(new SharePointClientStore(store));

app.MapGet("/_standin/health", () => Results.Json(new { tenantId = store.TenantId, users = store.Users.Count }));
app.MapFallback((HttpContext context) =>
{
    Console.WriteLine($"  (not served by the stand-in: {context.Request.Method} https://{context.Request.Host}{context.Request.Path})");
    return Results.Json(new { error = new { code = "NotServedByStandIn", message = $"{context.Request.Method} {context.Request.Path} on {context.Request.Host} is not served by the Microsoft 365 stand-in." } },
        statusCode: 404);
});

Console.WriteLine($"Microsoft 365 stand-in: tenant {store.TenantId} ({store.InitialDomain}, {store.Users.Count} users) on https://127.0.0.1:{port}");
app.Run();
return 0;

// stubs/M365/certs, found from the working folder or from the built program's folder.
static string FindCerts()
{
    foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            foreach (var candidate in new[] { Path.Combine(dir.FullName, "certs"), Path.Combine(dir.FullName, "stubs", "M365", "certs") })
            {
                if (File.Exists(Path.Combine(candidate, "m365.crt")))
                {
                    return candidate;
                }
            }
        }
    }

    return null;
}
