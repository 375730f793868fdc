using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

// The job tests start the Microsoft 365 stand-in on 127.0.0.1:443, which only one can hold at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveBex.Tests;

/// <summary>
/// Runs the management-server stand-in and the built program, as the README starts them, in a
/// working folder of their own, and reads what the stand-in recorded.
/// </summary>
public sealed class AgentRun : IDisposable
{
    private readonly List<Process> _processes = [];

    public const string TenantId = "4a1f6c52-9d8b-4c7e-b1a2-3f5e6d7c8b90";
    public const string ClientId = "8d3c2f4e-6b1a-4f5d-9c7e-2a1b3c4d5e6f";
    public const string ClientSecret = "sample-secret-Jx8~Qw2";

    private readonly int _port;

    private Process? _agent;

    /// <summary>
    /// With <paramref name="withMicrosoft365" /> the Microsoft 365 stand-in is started too, on its
    /// sample tenant (stubs/M365/setup.sh must have run).
    /// </summary>
    public AgentRun(string tasksJson, bool withMicrosoft365 = false)
    {
        WorkDirectory = Directory.CreateTempSubdirectory("jalvebex-test-").FullName;
        if (withMicrosoft365)
        {
            var m365 = Built("stubs/M365", "M365.dll");
            Start(m365, $"\"{Path.Combine(Root, "stubs/M365/sample-tenant.json")}\" --certs \"{Path.Combine(Root, "stubs/M365/certs")}\"");
            WaitForPort(443);
        }

        _port = FreePort();
        File.WriteAllText(Path.Combine(WorkDirectory, "tasks.json"), tasksJson);
        File.WriteAllText(Path.Combine(WorkDirectory, "jalvebex.properties"),
            $"jalvebex.server.address=localhost:{_port}\njalvebex.logs.level=DEBUG\njalvebex.logs.path={WorkDirectory}/logs\n");
        Start(Built("stubs/CloudServer", "CloudServer.dll"), $"--port {_port} --tasks tasks.json --record record.jsonl --quiet");
        WaitForPort(_port);
    }

    public string WorkDirectory { get; }

    public string RecordFile => Path.Combine(WorkDirectory, "record.jsonl");

    /// <summary>
    /// Starts the program and waits until the record holds a line that the condition accepts;
    /// then the program is stopped.
    /// </summary>
    public List<JsonElement> RunAgentUntil(Func<List<JsonElement>, bool> done, TimeSpan timeout)
    {
        var records = WaitFor(done, timeout);
        _agent!.Kill(true);
        _agent.WaitForExit();
        return records;
    }

    /// <summary>
    /// Waits, starting the program when it is not running yet, until the record holds what the
    /// condition looks for.
    /// </summary>
    public List<JsonElement> WaitFor(Func<List<JsonElement>, bool> done, TimeSpan timeout)
    {
        _agent ??= Start(Built("001_JalveBex", "JalveBex.dll"), "");
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < timeout && !_agent.HasExited)
        {
            var records = Records();
            if (done(records))
            {
                return records;
            }

            Thread.Sleep(500);
        }

        throw new TimeoutException($"The agent did not get there in {timeout}; record:\n{string.Join('\n', Records())}");
    }

    /// <summary>
    /// A task of the feature for the protected entity (its JSON members, as "user": {...}), staging in the working folder.
    /// </summary>
    public static string Task(string guid, string type, string feature, string entity, string taskOptions = """{ "forceFullBackup": false }""") => $$"""
        { "guid": "{{guid}}", "type": "{{type}}", "state": { "type": "QUEUED" },
          "settings": {
            "serviceFeature": { "name": "{{feature}}" },
            "serviceConfig": { "guid": "sc1", "name": "tenant", "settings": {
              "credentialsList": [
                { "settingKey": "CLIENT_ID", "settingValue": "{{ClientId}}" },
                { "settingKey": "CLIENT_SECRET", "settingValue": "{{ClientSecret}}" },
                { "settingKey": "TENANT_ID", "settingValue": "{{TenantId}}" } ] } },
            {{entity}},
            "optionalProperties": [] },
          "taskOptions": {{taskOptions}},
          "additionalPropertiesMap": { "STAGING_PATH": "staging", "STAGING_MIN_FREE_SPACE": "1" } }
        """;

    /// <summary>
    /// A USER task of the feature for a user of the sample tenant (Adele when none is given), staging in the working folder.
    /// </summary>
    public static string UserTask(string guid, string feature, string email = "adele.vance@contoso.onmicrosoft.com", string externalSourceId = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01",
        string taskOptions = """{ "forceFullBackup": false }""") =>
        Task(guid, "USER", feature, $$"""
            "user": { "guid": "{{email}}", "email": "{{email}}", "externalSourceId": "{{externalSourceId}}" }
            """, taskOptions);

    public static bool HasState(List<JsonElement> records, string task) =>
        records.Any(r => IsCall(r, "PUT", $"/tasks/{task}/state") &&
                         r.GetProperty("body").GetProperty("type").GetString() is "COMPLETED" or "FAILED");

    public static JsonElement FinalState(List<JsonElement> records, string task) =>
        records.Last(r => IsCall(r, "PUT", $"/tasks/{task}/state")).GetProperty("body");

    /// <summary>
    /// What the management-server stand-in stores (its GET /standin/state).
    /// </summary>
    public JsonElement ServerState()
    {
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        return JsonDocument.Parse(client.GetStringAsync($"https://localhost:{_port}/standin/state").Result).RootElement;
    }

    /// <summary>
    /// Replaces the tasks the stand-in hands out; it re-reads the file.
    /// </summary>
    public void SetTasks(string tasksJson) => File.WriteAllText(Path.Combine(WorkDirectory, "tasks.json"), tasksJson);

    /// <summary>
    /// A call to the Microsoft 365 stand-in's Graph, as the tenant's app.
    /// </summary>
    public static HttpResponseMessage Graph(HttpMethod method, string path, HttpContent? content = null) =>
        Send(new HttpRequestMessage(method, $"https://graph.microsoft.com/v1.0/{path}") { Content = content }, "https://graph.microsoft.com");

    /// <summary>
    /// A request to the Microsoft 365 stand-in with a token of the tenant's app for the resource.
    /// </summary>
    public static HttpResponseMessage Send(HttpRequestMessage request, string resource)
    {
        using var client = new HttpClient();
        var token = client.PostAsync($"https://login.microsoftonline.com/{TenantId}/oauth2/v2.0/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials", ["client_id"] = ClientId, ["client_secret"] = ClientSecret,
                ["scope"] = $"{resource}/.default",
            })).Result.Content.ReadAsStringAsync().Result;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            JsonDocument.Parse(token).RootElement.GetProperty("access_token").GetString());
        return client.Send(request);
    }

    /// <summary>
    /// What a GET of the Microsoft 365 stand-in's Graph answers, as the tenant's app.
    /// </summary>
    public static JsonElement Get(string path) => Json(Graph(HttpMethod.Get, path));

    /// <summary>
    /// The JSON of a successful answer.
    /// </summary>
    public static JsonElement Json(HttpResponseMessage response) =>
        JsonDocument.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result).RootElement;

    public List<JsonElement> Records() =>
        File.Exists(RecordFile)
            ? File.ReadAllLines(RecordFile).Where(l => l.Length > 0).Select(l => JsonDocument.Parse(l).RootElement).ToList()
            : [];

    public static bool IsCall(JsonElement record, string method, string pathEnd) =>
        record.TryGetProperty("method", out var m) && m.GetString() == method &&
        record.GetProperty("path").GetString()!.EndsWith(pathEnd, StringComparison.Ordinal);

    public void Dispose()
    {
        foreach (var process in _processes.Where(p => !p.HasExited))
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }

    private Process Start(string dll, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
        {
            WorkingDirectory = WorkDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    private static string Root
    {
        get
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "JalveBex.sln")))
            {
                root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("JalveBex.sln not found");
            }

            return root;
        }
    }

    private static string Built(string project, string dll) =>
        Directory.GetFiles(Path.Combine(Root, project, "bin"), dll, SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void WaitForPort(int port)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(60))
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(250);
            }
        }

        throw new TimeoutException("The management-server stand-in did not start");
    }
}
