using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace JalveBex.Tests;

/// <summary>
/// Runs the management-server stand-in and the built program, as the README starts them, in a
/// working folder of their own, and reads what the stand-in recorded.
/// </summary>
public sealed class AgentRun : IDisposable
{
    private readonly List<Process> _processes = [];

    public AgentRun(string tasksJson)
    {
        WorkDirectory = Directory.CreateTempSubdirectory("jalvebex-test-").FullName;
        var port = FreePort();
        File.WriteAllText(Path.Combine(WorkDirectory, "tasks.json"), tasksJson);
        File.WriteAllText(Path.Combine(WorkDirectory, "jalvebex.properties"),
            $"jalvebex.server.address=localhost:{port}\njalvebex.logs.level=DEBUG\njalvebex.logs.path={WorkDirectory}/logs\n");
        Start(Built("stubs/CloudServer", "CloudServer.dll"), $"--port {port} --tasks tasks.json --record record.jsonl --quiet");
        WaitForPort(port);
    }

    public string WorkDirectory { get; }

    public string RecordFile => Path.Combine(WorkDirectory, "record.jsonl");

    /// <summary>
    /// Starts the program and waits until the record holds a line that the condition accepts;
    /// then the program is stopped.
    /// </summary>
    public List<JsonElement> RunAgentUntil(Func<List<JsonElement>, bool> done, TimeSpan timeout)
    {
        var agent = Start(Built("001_JalveBex", "JalveBex.dll"), "");
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < timeout && !agent.HasExited)
        {
            var records = Records();
            if (done(records))
            {
                agent.Kill(true);
                agent.WaitForExit();
                return records;
            }

            Thread.Sleep(500);
        }

        if (!agent.HasExited)
        {
            agent.Kill(true);
        }

        throw new TimeoutException($"The agent did not get there in {timeout}; record:\n{string.Join('\n', Records())}");
    }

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

    private static string Built(string project, string dll)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "JalveBex.sln")))
        {
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("JalveBex.sln not found");
        }

        return Directory.GetFiles(Path.Combine(root, project, "bin"), dll, SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
    }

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
