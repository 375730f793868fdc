/*
 * Starts an external program, sends each line it writes to stdout or stderr to one callback, and
 * returns its exit code. Both streams are read asynchronously through process events, so lines
 * from the two streams can interleave. The callback may also run on threads other than the
 * caller's.
 */
using System.Diagnostics;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class ConsoleProcessHelper
{
    public static async Task<int> StartProcessAndWatchOutputAsync(string filename, string parameters,
        Action<string> lineFunc, CancellationToken cancellationToken)
    {
        var processStartInfo = new ProcessStartInfo(filename, parameters)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };

        using var process = new Process { StartInfo = processStartInfo };
        
        void ProcessDataReceivedHandler(object sender, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of a stream rather than an empty line, so it is not
            // forwarded.
            if (e.Data != null)
            {
                lineFunc(e.Data);
            }
        }

        process.OutputDataReceived += ProcessDataReceivedHandler;
        process.ErrorDataReceived += ProcessDataReceivedHandler;

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // A cancelled token makes this throw, so the lines below are skipped.
        await process.WaitForExitAsync(cancellationToken);
        // The parameterless wait also waits for the redirected async readers to drain, so the
        // final lines reach lineFunc before the exit code is returned.
        process.WaitForExit(); // Ensure all output is captured

        process.OutputDataReceived -= ProcessDataReceivedHandler;
        process.ErrorDataReceived -= ProcessDataReceivedHandler;

        return process.ExitCode;
    }
}
