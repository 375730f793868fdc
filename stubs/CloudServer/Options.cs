// Stand-in for the agent's management server, for running and testing the agent here; not the real server.
// Command-line options of the stand-in.

namespace CloudServer;

public sealed class Options
{
    public int Port { get; set; } = 8383;

    /// <summary>Address to listen on; null means localhost (127.0.0.1 and ::1).</summary>
    public string Bind { get; set; }

    public string TasksFile { get; set; }

    public string RecordFile { get; set; } = "cloudserver-record.jsonl";

    public string StateFile { get; set; }

    public int TokenLifetimeSeconds { get; set; } = 3600;

    public bool SendRunningTasks { get; set; } = true;

    public bool Quiet { get; set; }

    public const string Usage = """
        CloudServer - stand-in for the agent's management server (not the real server).

        Usage: CloudServer [--port N] [--bind ADDRESS] [--tasks FILE] [--record FILE] [--state FILE]
                           [--token-lifetime SECONDS] [--no-running-tasks] [--quiet]

          --port N               https port (default 8383)
          --bind ADDRESS         listen on this IP address (default: localhost, i.e. 127.0.0.1 and ::1;
                                 use 0.0.0.0 for all)
          --tasks FILE           JSON file of tasks to hand out (see README.md); re-read when it changes
          --record FILE          JSON-lines file that state/progress/metadata/optional-properties/
                                 ready-to-store calls are appended to (default cloudserver-record.jsonl)
          --state FILE           load the stored data from FILE at start and save it there, so that a
                                 later run continues (default: memory only)
          --token-lifetime S     lifetime of the login JWT in seconds (default 3600)
          --no-running-tasks     answer tasks/next with runningTasks null
          --quiet                do not print one line per request
        """;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            string Next()
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException($"Missing value after {a}");
                }

                return args[++i];
            }

            switch (a)
            {
                case "--port":
                    o.Port = int.Parse(Next());
                    break;
                case "--bind":
                    o.Bind = Next();
                    break;
                case "--tasks":
                    o.TasksFile = Next();
                    break;
                case "--record":
                    o.RecordFile = Next();
                    break;
                case "--state":
                    o.StateFile = Next();
                    break;
                case "--token-lifetime":
                    o.TokenLifetimeSeconds = int.Parse(Next());
                    break;
                case "--no-running-tasks":
                    o.SendRunningTasks = false;
                    break;
                case "--quiet":
                    o.Quiet = true;
                    break;
                case "-h":
                case "--help":
                    Console.WriteLine(Usage);
                    Environment.Exit(0);
                    break;
                default:
                    throw new ArgumentException($"Unknown argument '{a}'\n{Usage}");
            }
        }

        return o;
    }
}
