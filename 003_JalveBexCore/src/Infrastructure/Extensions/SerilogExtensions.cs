/*
 * Adds logging helpers that prefix every message with the calling class and method. Each level has
 * one full overload taking an optional exception and extra template values; the shorter overloads
 * forward to it with null for the missing pieces. The full overload prepends '{@className} ->
 * {@methodName} ' to the template and puts className and methodName ahead of the caller's values,
 * so the caller's own placeholders bind to the values in order after those two.
 */
namespace JalveBex.Core.Infrastructure.Extensions;

public static class SerilogExtensions
{
    /// <summary>
    /// Forwards to the params overload with no values, which in turn passes a null exception to the
    /// full overload.
    /// </summary>
    public static void ErrorWithSource(
        this Serilog.ILogger logger,
        string template,
        string className,
        string methodName)
    {
        logger.ErrorWithSource(
            template: template,
            className: className,
            methodName: methodName,
            propertyValues: null);
    }

    /// <summary>
    /// Exception and source only; no template values.
    /// </summary>
    public static void ErrorWithSource(
        this Serilog.ILogger logger,
        Exception exception,
        string template,
        string className,
        string methodName)
    {
        logger.ErrorWithSource(
            exception: exception,
            template: template,
            className: className,
            methodName: methodName,
            propertyValues: null);
    }

    /// <summary>
    /// Values only, no exception; three-argument calls also land here.
    /// </summary>
    public static void ErrorWithSource(
        this Serilog.ILogger logger,
        string template,
        string className,
        string methodName,
        params object[]? propertyValues)
    {
        logger.ErrorWithSource(
            exception: null,
            template: template,
            className: className,
            methodName: methodName,
            propertyValues: propertyValues);
    }

    public static void ErrorWithSource(
        this Serilog.ILogger logger,
        Exception? exception,
        string template,
        string className,
        string methodName,
        params object[]? propertyValues)
    {
        var propValues = new List<object> { className, methodName };

        if (propertyValues != null)
        {
            propValues.AddRange(propertyValues);
        }

        // A null exception picks the Serilog overload without one rather than passing null
        // through.
        if (exception != null)
        {
            logger.Error(exception, "{@className} -> {@methodName} " + template, propValues.ToArray());
        }
        else
        {
            logger.Error("{@className} -> {@methodName} " + template, propValues.ToArray());
        }
    }

    /// <summary>
    /// Same prefixing at Fatal level; it has only this full overload.
    /// </summary>
    public static void FatalWithSource(
        this Serilog.ILogger logger,
        Exception? exception,
        string template,
        string className,
        string methodName,
        params object[]? propertyValues)
    {
        var propValues = new List<object> { className, methodName };

        if (propertyValues != null)
        {
            propValues.AddRange(propertyValues);
        }

        if (exception != null)
        {
            logger.Fatal(exception, "{@className} -> {@methodName} " + template, propValues.ToArray());
        }
        else
        {
            logger.Fatal("{@className} -> {@methodName} " + template, propValues.ToArray());
        }
    }

    /// <summary>
    /// Warning-level counterpart; forwards with a null exception.
    /// </summary>
    public static void WarningWithSource(
        this Serilog.ILogger logger,
        string template,
        string className,
        string methodName,
        params object[]? propertyValues)
    {
        logger.WarningWithSource(
            exception: null,
            template: template,
            className: className,
            methodName: methodName,
            propertyValues: propertyValues);
    }

    public static void WarningWithSource(
        this Serilog.ILogger logger,
        Exception? exception,
        string template,
        string className,
        string methodName,
        params object[]? propertyValues)
    {
        var propValues = new List<object> { className, methodName };

        if (propertyValues != null)
        {
            propValues.AddRange(propertyValues);
        }

        if (exception != null)
        {
            logger.Warning(exception, "{@className} -> {@methodName} " + template, propValues.ToArray());
        }
        else
        {
            logger.Warning("{@className} -> {@methodName} " + template, propValues.ToArray());
        }
    }

    /// <summary>
    /// Debug-level counterpart; forwards with a null exception.
    /// </summary>
    public static void DebugWithSource(
        this Serilog.ILogger logger,
        string template,
        string className,
        string methodName,
        params object[]? propertyValues)
    {
        logger.DebugWithSource(
            exception: null,
            template: template,
            className: className,
            methodName: methodName,
            propertyValues: propertyValues);
    }

    public static void DebugWithSource(
        this Serilog.ILogger logger,
        Exception? exception,
        string template,
        string className,
        string methodName,
        params object[]? propertyValues)
    {
        var propValues = new List<object> { className, methodName };

        if (propertyValues != null)
        {
            propValues.AddRange(propertyValues);
        }

        if (exception != null)
        {
            logger.Debug(exception, "{@className} -> {@methodName} " + template, propValues.ToArray());
        }
        else
        {
            logger.Debug("{@className} -> {@methodName} " + template, propValues.ToArray());
        }
    }
}
