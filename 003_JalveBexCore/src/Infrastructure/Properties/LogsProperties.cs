/*
 * Holds logging settings with built-in defaults and builds them from property lines, replacing the
 * level, path, file count or size limit only when its key has a non-empty value.
 */
using System;
using System.Linq.Expressions;

namespace JalveBex.Core.Infrastructure.Properties;

internal sealed class LogsProperties
{
    /// <summary>
    /// Level values are parsed ignoring case, so warn gives WARN; Enum.Parse also accepts a numeric
    /// string, so 3 gives WARN as well.
    /// </summary>
    public enum LogLevel: int { TRACE, DEBUG, INFO, WARN, ERROR, FATAL }
    private const string ParameterPrefix = "jalvebex.logs";
    
    public LogLevel Level { get; set; } = LogLevel.INFO;
    public string Path { get; set; } = @"../logs/jalvebex";
    public int FileCount { get; set; } = 100;
    /// <summary>
    /// Equals 100 × 1024 × 1024.
    /// </summary>
    public long FileSizeLimit { get; set; } = 104_857_600;
    
    private LogsProperties() { } // private for static parser
    
    /// <summary>
    /// Starts from the defaults and overrides only the keys that are present. A null array keeps
    /// every default. Each key is the prefix plus the lower-cased property name, for example
    /// jalvebex.logs.filesizelimit.
    /// </summary>
    public static LogsProperties ParseLines(string[] lines)
    {
        var properties = new LogsProperties();
        
        if (lines == null)
            return properties;

        if (PropertiesProvider.TryGetValueForField(ParameterPrefix, lines,
                (Expression<Func<LogsProperties, LogLevel>>)(s => s.Level),
                out LogLevel level))
        {
            properties.Level = level;
        }
        
        if (PropertiesProvider.TryGetValueForField(ParameterPrefix, lines,
                (Expression<Func<LogsProperties, string?>>)(s => s.Path!),
                out string path))
        {
            properties.Path = path;
        }
        
        // A malformed value, such as letters for the file count, makes the parse throw rather than
        // keeping the default.
        if (PropertiesProvider.TryGetValueForField(ParameterPrefix, lines,
                (Expression<Func<LogsProperties, int>>)(s => s.FileCount),
                out int fileCount))
        {
            properties.FileCount = fileCount;
        }
        
        if (PropertiesProvider.TryGetValueForField(ParameterPrefix, lines,
                (Expression<Func<LogsProperties, long>>)(s => s.FileSizeLimit),
                out long fileSizeLimit))
        {
            properties.FileSizeLimit = fileSizeLimit;
        }

        return properties;
    }
}
