/*
 * Wraps external backup, restore and catalog command-line tools. Each public method builds one
 * argument string, runs a tool through ConsoleProcessHelper and scans its output line by line as
 * it arrives. A backup first asks stat for the mount point of the files' common directory, then
 * runs the backup and takes the session id from the output. It then lists that session's catalog
 * and reports every requested path that was not listed. A restore reuses a session id and mount
 * point, and gathers per-file failures from warning blocks. Section-parsing state lives in each
 * call's own locals.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using JalveBex.Core.Infrastructure.Helpers;
using Serilog;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;

public class MicroFocusCliWrapper
{
    /// <summary>
    /// Exit codes compared against the tools' results; backup and restore accept Ok and SomeErrors
    /// as a finished run.
    /// </summary>
    private enum ExitCodes
    {
        Ok = 0,
        SomeErrors = 10,
        SessionAbortedByDataProtector = 12
    }
    
    /// <summary>
    /// SessionId and MountPoint are the values RestoreFilesAsync takes later. NotBackedFiles holds
    /// requested paths missing from the verify catalog.
    /// </summary>
    public record BatchBackupResult(
        string SessionId,
        string MountPoint,
        List<FailedFile> NotBackedFiles
    );

    /// <summary>
    /// Reason is either fixed text such as "Verify fail" or the whole joined warning section.
    /// </summary>
    public record FailedFile(
        string Filename,
        string Reason
    );

    public record BatchRestoreResult(
        List<FailedFile> NotRestoredFiles
    );

    /// <summary>
    /// SourceFilePath is the path as it was backed up; DestinationFilePath is passed as the -as
    /// target.
    /// </summary>
    public record RestoreFile(string SourceFilePath,
        string DestinationFilePath);

    private const string BackupBin = "/opt/omni/bin/omnib";
    private const string RestoreBin = "/opt/omni/bin/omnir";
    private const string DatabaseBin = "/opt/omni/bin/omnidb";
    /// <summary>
    /// Passed quoted after client:mountpoint in the backup, verify and restore arguments, so all
    /// three name the same object.
    /// </summary>
    private const string Label = "MICROSOFT365";
    private const string
        FeatureParameter = "-dp4cw";
    private readonly Serilog.ILogger _logger;
    private readonly string _client;
    private readonly string _device;
    private readonly string _logDirectory;
    /// <summary>
    /// Captures from the first space followed by a slash up to the end of the line, so the line
    /// "... /data/a.txt" yields "/data/a.txt".
    /// </summary>
    private readonly Regex _findFileRegex = new(" (/.*)$", RegexOptions.Compiled);

    public MicroFocusCliWrapper(Serilog.ILogger logger, string client, string device, string logDirectory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        // Resolved once to an absolute path; it is only used for the debug log file in the verify
        // arguments.
        _logDirectory = Path.GetFullPath(logDirectory);
    }


    public async Task<BatchBackupResult> BatchBackupAsync(List<string> files, bool incremental = false,
        CancellationToken cancellationToken = default)
    {
        if (files == null)
        {
            throw new ArgumentNullException(nameof(files));
        }

        // local
        var sectionBuffer = new List<string>();
        var readingSection = false;
        bool critical = false;
        string sessionId = null;
        var backupConsoleOutput = new StringBuilder();
        var verifyConsoleOutput = new StringBuilder();
        var successItems = new List<string>();

        // Throws when files is empty, before any tool is started.
        var mountPoint = await GetMountPointAsync(files);

        var parameters = GenerateBackupParameters(mountPoint, files, incremental);
        var backupExitCode = await ConsoleProcessHelper.StartProcessAndWatchOutputAsync(BackupBin, parameters,
            (line) =>
            {
                backupConsoleOutput.AppendLine(line);

                // Only the first session line is taken; a parse failure throws from inside the
                // output callback.
                if (sessionId == null && line.StartsWith("\tBackup session"))
                {
                    sessionId = GetSessionIdFromLine(line);
                    return;
                }

                // A severity header opens a section, and readingSection keeps routing the
                // following lines into it until a blank line closes it.
                if (line.StartsWith("[Warning]") || line.StartsWith("[Minor]") || line.StartsWith("[Critical]") ||
                    readingSection)
                {
                    var section = ReadSection(line, ref sectionBuffer, ref readingSection);

                    if (section == null)
                    {
                        return;
                    }

                    ParseBackupSection(section, ref critical);
                }
            }, cancellationToken);

        // Checked before the exit code, so a critical section fails the backup even when the tool
        // exits 0 or 10.
        if (critical)
        {
            throw new MicroFocusCliWrapperCriticalException($"Backup process critical. Exit code: {backupExitCode}",
                backupConsoleOutput.ToString());
        }

        // Any other code, such as 12, is reported as a plain failure.
        if (backupExitCode is not (int)ExitCodes.Ok and not (int)ExitCodes.SomeErrors)
        {
            throw new MicroFocusCliWrapperException($"Backup process failed. Exit code: {backupExitCode}",
                backupConsoleOutput.ToString());
        }

        // Without a session id the run can be neither verified nor restored later.
        if (sessionId == null)
        {
            throw new MicroFocusCliWrapperCriticalException("SessionId is not provided", backupConsoleOutput.ToString());
        }

        // Verify

        parameters = GenerateVerifyParameters(sessionId, mountPoint);

        var verifyExitCode = await ConsoleProcessHelper.StartProcessAndWatchOutputAsync(DatabaseBin, parameters,
            (line) =>
            {
                verifyConsoleOutput.AppendLine(line);

                var filenameMatch = _findFileRegex.Match(line);

                if (filenameMatch.Success)
                {
                    var fileName = filenameMatch.Groups[1].Value;
                    successItems.Add(fileName);
                }
            }, cancellationToken);

        // check we saw all our files
        if (verifyExitCode != 0)
        {
            throw new MicroFocusCliWrapperCriticalException($"Can't verify backup. Exit code: {verifyExitCode}",
                verifyConsoleOutput.ToString());
        }

        // Exact string set difference, which also drops duplicates. For example, files
        // ["/m/a","/m/b"] with only "/m/a" listed gives [("/m/b","Verify fail")].
        var filesWithNoVerification = files.Except(successItems)
            .Select(s => new FailedFile(s, "Verify fail")).ToList();

        if (filesWithNoVerification.Count > 0)
        {
            // Logs the backup output, not the verify output, to explain the missing files.
            _logger.WarningWithSource("Some of files are not backed up. Exit code: {exitcode}. Console output:\n{consoleOutput}", 
                nameof(MicroFocusCliWrapper),
                nameof(BatchBackupAsync),
                backupExitCode, 
                backupConsoleOutput.ToString());
        }

        return new BatchBackupResult(sessionId, mountPoint, filesWithNoVerification);
    }

    public async Task<BatchRestoreResult> RestoreFilesAsync(string sessionId, string mountPoint, List<RestoreFile> files,
        CancellationToken cancellationToken)
    {
        if (sessionId == null)
        {
            throw new ArgumentNullException(nameof(sessionId));
        }

        if (files == null)
        {
            throw new ArgumentNullException(nameof(files));
        }

        // local
        var sectionBuffer = new List<string>();
        var failedFiles = new List<FailedFile>();
        var readingSection = false;
        bool critical = false;
        var consoleOutput = new StringBuilder();

        // With no mount point given, it is derived from the destination directories. For example,
        // "/r/x/a.txt" and "/r/y/b.txt" give "/r/x" and "/r/y", whose common path is "/r", which
        // is then passed to stat.
        mountPoint ??= await GetMountPointAsync(files.Select(s => s.DestinationFilePath).Select(Path.GetDirectoryName).ToList());
        
        var parameters = GenerateRestoreParameters(mountPoint, sessionId, files);

        var exitCode = await ConsoleProcessHelper.StartProcessAndWatchOutputAsync(RestoreBin, parameters,
            (line) =>
            {
                consoleOutput.AppendLine(line);

                if (line.StartsWith("[Warning]") || line.StartsWith("[Minor]") || line.StartsWith("[Critical]") ||
                    readingSection)
                {
                    var section = ReadSection(line, ref sectionBuffer, ref readingSection);

                    if (section == null)
                    {
                        return;
                    }

                    ParseRestoreSection(section, ref failedFiles, ref critical);
                }
            }, cancellationToken);

        // Unlike backup, the critical flag matters only for a rejected exit code. With 0 or 10 a
        // critical section is ignored, and only failedFiles is returned.
        switch (exitCode)
        {
            case (int)ExitCodes.Ok:
            case (int)ExitCodes.SomeErrors:
                break;
            default:
                if (critical)
                {
                    throw new MicroFocusCliWrapperCriticalException($"Restore process critical. Exit code: {exitCode}",
                        consoleOutput.ToString());
                }
                throw new MicroFocusCliWrapperException($"Restore process failed. Exit code: {exitCode}", consoleOutput.ToString());
        }

        return new BatchRestoreResult(failedFiles);
    }

    /// <summary>
    /// Runs the database tool with the session and protection set to none. Any nonzero exit throws
    /// with the captured output.
    /// </summary>
    public async Task DeleteSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        // just for log
        var consoleOutput = new StringBuilder();

        var parameters = GenerateDeleteSessionParameters(sessionId);

        var exitCode = await ConsoleProcessHelper.StartProcessAndWatchOutputAsync(DatabaseBin, parameters,
            (line) => { consoleOutput.AppendLine(line); }, cancellationToken);

        if (exitCode != 0)
        {
            throw new MicroFocusCliWrapperException($"Delete session: '{sessionId}' failed. Exit code: {exitCode}",
                consoleOutput.ToString());
        }
    }

    private string GenerateDeleteSessionParameters(string sessionId)
    {
        var parameters = new List<string>();

        parameters.Add($"-session {QuoteArgument(sessionId)}");
        parameters.Add("-change_protection none");

        return String.Join(' ', parameters);
    }

    private string GenerateRestoreParameters(string mountPoint, string sessionId, List<RestoreFile> files)
    {
        var parameters = new List<string>();

        // Same client:"mountpoint" "label" prefix as backup; each file becomes a -tree/-as pair.
        parameters.Add($"{FeatureParameter} {_client}:{QuoteArgument(mountPoint)} \"{Label}\"");
        parameters.Add($"-session {QuoteArgument(sessionId)}");

        foreach (var file in files)
        {
            parameters.Add($"-tree {QuoteArgument(file.SourceFilePath)} -as {QuoteArgument(file.DestinationFilePath)}");
        }

        parameters.Add("-overwrite");
        parameters.Add("-full");


        return string.Join(' ', parameters);
    }

    /// <summary>
    /// Lines are trimmed and joined, so a header wrapped across lines still matches StartsWith. A
    /// two-line section whose second line reports no objects backed up, or any section starting
    /// [Critical], sets critical. Other warnings are ignored.
    /// </summary>
    private void ParseBackupSection(List<string> sections, ref bool critical)
    {
        var section =
            string.Join(' ', (sections.Select((s) => s.Trim()))); // workaround for multiline content in section

        if (sections.Count == 2 && sections[1].Contains($"No objects backed up"))
        {
            critical = true;
            return;
        }
        
        if (section.StartsWith("[Critical]"))
        {
            critical = true;
            return;
        }
    }

    /// <summary>
    /// A five-line section whose third line ends with the database not-found text names the missing
    /// file on its fourth line. A three-line overwrite notice is ignored, [Critical] sets the flag,
    /// and anything else is logged.
    /// </summary>
    private void ParseRestoreSection(List<string> sections, ref List<FailedFile> failedFiles, ref bool critical)
    {
        var section =
            string.Join(' ', (sections.Select((s) => s.Trim()))); // workaround for multiline content in section

        if (sections.Count == 5 && sections[2].EndsWith("has not been found in database:"))
        {
            // file not found
            var filename = sections[3].Trim();
            failedFiles.Add(new FailedFile(filename, section));
        }
        else if (sections.Count == 3 && sections[2].EndsWith("Option OVERWRITE => Old file will be replaced !"))
        {
            // ignore
        }
        else if (section.StartsWith("[Critical]"))
        {
            critical = true;
        }
        else
        {
            _logger.WarningWithSource("Unknown warning: {reason}", 
                nameof(MicroFocusCliWrapper),
                nameof(ParseRestoreSection),
                section);
        }
    }

    /// <summary>
    /// Takes the non-whitespace token between "Backup session " and " started.", so "Backup session
    /// ABC-1 started." gives "ABC-1".
    /// </summary>
    private string GetSessionIdFromLine(string line)
    {
        Regex regex = new Regex(@"Backup session ([^\s]+) started\.");
        var match = regex.Match(line);

        if (!match.Success || match.Groups.Count != 2)
        {
            throw new MicroFocusCliWrapperException("Can't get SessionId");
        }

        return match.Groups[1].Value;
    }

    /// <summary>
    /// The header line is buffered too, since it opens the section before being added. A blank line
    /// closes the section and returns a copy, because the shared buffer is cleared when the next
    /// section opens. Any other line returns null.
    /// </summary>
    private List<string> ReadSection(string line, ref List<string> sectionBuffer, ref bool readingSection)
    {
        if (!readingSection)
        {
            // begin
            readingSection = true;
            sectionBuffer.Clear();
        }

        // section ends with empty string
        if (line == "")
        {
            readingSection = false;
            return sectionBuffer.ToList();
        }

        sectionBuffer.Add(line);

        return null;
    }

    /// <summary>
    /// One -trees entry per file, then the quoted device and the full or incremental mode.
    /// </summary>
    private string GenerateBackupParameters(string mountPoint, List<string> fileList, bool incremental = false)
    {
        var parameters = new List<string>();

        parameters.Add($"{FeatureParameter} {_client}:{QuoteArgument(mountPoint)} \"{Label}\"");

        foreach (string s in fileList)
        {
            parameters.Add($"-trees {QuoteArgument(s)}");
        }

        parameters.Add($"-device {QuoteArgument(_device)}");

        var mode = incremental ? "incremental" : "full";

        parameters.Add($"-mode {mode}");

        return string.Join(' ', parameters);
    }

    /// <summary>
    /// -catalog lists the session's objects, and the verify callback matches those paths. Tool
    /// debug output is requested only when the logger has Debug enabled.
    /// </summary>
    private string GenerateVerifyParameters(string sessionId, string mountPoint)
    {
        var parameters = new List<string>();

        parameters.Add($"-session {QuoteArgument(sessionId)}");
        parameters.Add($"{FeatureParameter} {_client}:{QuoteArgument(mountPoint)} \"{Label}\"");
        parameters.Add($"-catalog");

        if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Debug))
        {
            parameters.Add($"-debug 1-300 {QuoteArgument(Path.Combine(_logDirectory, "StorageProvider_debug.log"))}");
        }

        return String.Join(' ', parameters);
    }

    /// <summary>
    /// Uses the usual Windows argument quoting: backslashes are kept unless a quote follows, in
    /// which case they are doubled plus one. Trailing backslashes are doubled before the closing
    /// quote. So a\"b becomes "a\\\"b" and C:\d\ becomes "C:\d\\". Null is treated as empty.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;

        foreach (var c in value ?? string.Empty)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            builder.Append(c);
        }

        builder.Append('\\', backslashes * 2);
        builder.Append('"');

        return builder.ToString();
    }

    /// <summary>
    /// stat -c %m prints the mount point holding the path. The trimmed output must be an existing
    /// directory. No cancellation token reaches this process.
    /// </summary>
    private async Task<string> GetMountPointAsync(List<string> files)
    {
        if (files.Count <= 0)
        {
            throw new InvalidOperationException("No files provided");
        }

        var commonPath = FindCommonPath(files);

        var arg = string.Join(" ", new List<string> { "-c %m", QuoteArgument(commonPath) });

        var consoleOutput = new StringBuilder();

        var exitCode = await ConsoleProcessHelper.StartProcessAndWatchOutputAsync("stat", arg,
            (line) => { consoleOutput.AppendLine(line); });

        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                $"The stat command failed. Exit code: {exitCode}, Console log:\n{consoleOutput}");
        }

        var mountPoint = consoleOutput.ToString().Trim();

        if (!Directory.Exists(mountPoint))
        {
            throw new InvalidOperationException($"Mount point {mountPoint} is not a directory");
        }

        return mountPoint;
    }

    /// <summary>
    /// Compares '/'-separated components, not characters, so "/data/ab" and "/data/a" share
    /// "/data". For example, "/data/a/x" and "/data/b/y" split to ["","data","a","x"] and
    /// ["","data","b","y"], which keeps ["","data"] and gives "/data". A single file is returned
    /// unchanged, and paths with no shared component give "/".
    /// </summary>
    internal static string FindCommonPath(List<string> files)
    {
        if (files.Count == 1)
        {
            return files.First();
        }

        var findPathArray = files.First().Split('/').ToList();

        foreach (var path in files)
        {
            var lastPathArray = findPathArray.ToList();
            findPathArray.Clear();
            var pathArray = path.Split('/');

            for (var i = 0; i < lastPathArray.Count; i++)
            {
                if (i >= pathArray.Length || lastPathArray[i] != pathArray[i])
                {
                    break;
                }

                findPathArray.Add(lastPathArray[i]);
            }
        }

        var result = string.Join('/', findPathArray);

        // The leading empty component yields the root slash for absolute paths; this adds it when
        // the result lacks one.
        if (!result.StartsWith('/'))
        {
            result = result.Insert(0, "/");
        }

        return result;
    }
}
