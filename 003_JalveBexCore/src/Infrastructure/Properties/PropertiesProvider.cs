/*
 * Reads jalvebex.properties once, in the static constructor, and hands its lines to each settings
 * parser; a missing file gives null lines, which the parsers answer with their defaults. The
 * parsers call back into TryGetValueForField, which builds a key from a prefix and a member name,
 * finds the first matching line by regex and converts its value. A parse error thrown while
 * loading surfaces as a TypeInitializationException on first use of Logs or Server.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Serilog;

namespace JalveBex.Core.Infrastructure.Properties;

internal static class PropertiesProvider
{
    static PropertiesProvider()
    {
        // The relative file name resolves against the process's current directory.
        string[]? lines = !File.Exists(Filename) ? null : File.ReadAllLines(Filename);
        
        Logs = LogsProperties.ParseLines(lines);
        Server = ServerProperties.ParseLines(lines);
    }

    public static LogsProperties Logs { get; private set; }
    public static ServerProperties Server { get; private set; }

    private static string Filename => "jalvebex.properties";

    public static bool TryGetValueForField<TIn, TOut>(
        string parameterPrefix,
        string[] lines,
        Expression<Func<TIn, TOut>> fieldSelector,
        out TOut val)
    {
        // The selector must be a plain member access such as s => s.Level, or this cast throws.
        string? fieldName =((MemberExpression)fieldSelector.Body).Member.Name;
        string? valueString = GetValueString(parameterPrefix, fieldName, lines);

        // An empty value counts as missing here, so key= keeps the default; the string-name
        // overload below treats only an absent key that way.
        if (string.IsNullOrEmpty(valueString))
        {
            val = default;
            return false;
        }

        val = Convert<TOut>(valueString);
        return true;
    }

    public static bool TryGetValueForField<TIn, TOut>(
        string parameterPrefix,
        string[] lines,
        string fieldName,
        out TOut val)
    {
        string? valueString = GetValueString(parameterPrefix, fieldName, lines);

        if (valueString == null)
        {
            val = default;
            return false;
        }

        val = Convert<TOut>(valueString);
        return true;
    }

    private static T Convert<T>(string valueString)
    {
        Type type = typeof(T);
        object? result;
        
        if (typeof(Enum).IsAssignableFrom(type))
        {
            result = Enum.Parse(typeof(T), valueString, true);
        }
        else if (typeof(long).IsAssignableFrom(type))
        {
            result = long.Parse(valueString);
        }
        else if (typeof(int).IsAssignableFrom(type))
        {
            result = int.Parse(valueString);
        }
        else if (typeof(int?).IsAssignableFrom(type))
        {
            result = int.Parse(valueString);
        }
        else if (typeof(string).IsAssignableFrom(type))
        {
            result = valueString;
        }
        else
        {
            throw new NotImplementedException($"Type '{typeof(T)}' is not implemented");
        }

        return (T)result;
    }

    private static string GetValueString(string parameterPrefix, string fieldName, string[] lines)
    {
        string param = parameterPrefix + "." + fieldName.ToLower();
        // Dots are escaped and case is ignored; no spaces are allowed around =, and the value is
        // the rest of the line as written.
        Regex regex = new Regex("^" + param.Replace(".", "\\.") + @"=(.*)$", RegexOptions.IgnoreCase);

        string valueString = null;

        foreach (string line in lines)
        {
            Match match = regex.Match(line);
            if (!match.Success)
                continue;

            valueString = match.Groups[1].Value;
            break;
        }

        return valueString;
    }
}
