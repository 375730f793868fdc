/*
 * Adds Serilog ILogger extension methods that prefix a message template with the caller's class
 * and method name. Each level (error, fatal, warning, debug) has a full overload that builds the
 * argument list and picks the Serilog call with or without an exception. Shorter overloads forward
 * to it with a null exception or null property values. One error overload instead takes the method
 * name from CallerMemberName, logs it, and returns the logger for chaining.
 */
using System.Diagnostics.CodeAnalysis;

namespace Serilog
{
    public static class SerilogExtensions
    {
        public static void ErrorWithSource(this ILogger logger, string template,
            [NotNull] string className, [NotNull] string methodName)
            => ErrorWithSource(logger, template, className, methodName, null);

        public static void ErrorWithSource(this ILogger logger, Exception exception, string template,
            [NotNull] string className, [NotNull] string methodName)
            => ErrorWithSource(logger, exception, template, className, methodName, null);

        public static void ErrorWithSource(this ILogger logger, string template,
            [NotNull] string className, [NotNull] string methodName, params object[] propertyValues)
            => ErrorWithSource(logger, null, template, className, methodName, propertyValues);

        public static void ErrorWithSource(this ILogger logger, Exception exception, string template,
            [NotNull] string className, [NotNull] string methodName, params object[] propertyValues)
        {
            // Class and method names go first because Serilog binds positional arguments to
            // template holes in order, and the prefix puts their two holes ahead of the caller's.
            // Example: template "Saved {Id}", "Repo", "Save", values [42] gives "{@className} ->
            // {@methodName} Saved {Id}" with arguments ["Repo", "Save", 42].
            var parameters = new List<object> { className, methodName };
            // Guards against an explicit null array, which the forwarding overloads pass when no
            // property values are given.
            if (propertyValues != null)
            {
                parameters.AddRange(propertyValues);
            }
            // A null exception picks the Serilog overload without an exception argument.
            if (exception != null)
            {
                logger.Error(exception, "{@className} -> {@methodName} " + template, parameters.ToArray());
                return;
            }
            logger.Error("{@className} -> {@methodName} " + template, parameters.ToArray());
        }

        /// <summary>
        /// The calling method is the source; the logger is returned.
        /// </summary>
        public static ILogger ErrorWithSource(this ILogger logger, Exception exception, string template,
            [System.Runtime.CompilerServices.CallerMemberName] string methodName = "")
        {
            // Only the caller's method name is bound here; unlike the other overloads, no class
            // name is in the prefix and no further property values are passed.
            logger.Error(exception, "{@methodName} " + template, methodName);
            // Returning the same logger lets further logging calls be chained onto this one.
            return logger;
        }

        public static void FatalWithSource(this ILogger logger, Exception exception, string template,
            [NotNull] string className, [NotNull] string methodName, params object[] propertyValues)
        {
            // Same argument order and null handling as the full error overload, logged at Fatal
            // level.
            var parameters = new List<object> { className, methodName };
            if (propertyValues != null)
            {
                parameters.AddRange(propertyValues);
            }
            if (exception != null)
            {
                logger.Fatal(exception, "{@className} -> {@methodName} " + template, parameters.ToArray());
                return;
            }
            logger.Fatal("{@className} -> {@methodName} " + template, parameters.ToArray());
        }

        //Warning

        public static void WarningWithSource(this ILogger logger, string template,
            [NotNull] string className, [NotNull] string methodName, params object[] propertyValues)
            => WarningWithSource(logger, null, template, className, methodName, propertyValues);

        public static void WarningWithSource(this ILogger logger, Exception exception, string template,
            [NotNull] string className, [NotNull] string methodName, params object[] propertyValues)
        {
            // Same argument order and null handling as the full error overload, logged at Warning
            // level.
            var parameters = new List<object> { className, methodName };
            if (propertyValues != null)
            {
                parameters.AddRange(propertyValues);
            }
            if (exception != null)
            {
                logger.Warning(exception, "{@className} -> {@methodName} " + template, parameters.ToArray());
                return;
            }
            logger.Warning("{@className} -> {@methodName} " + template, parameters.ToArray());
        }

        //Debug


        public static void DebugWithSource(this ILogger logger, string template,
            [NotNull] string className, [NotNull] string methodName, params object[] propertyValues)
            => DebugWithSource(logger, null, template, className, methodName, propertyValues);

        public static void DebugWithSource(this ILogger logger, Exception exception, string template,
            [NotNull] string className, [NotNull] string methodName, params object[] propertyValues)

        {
            // Same argument order and null handling as the full error overload, logged at Debug
            // level.
            var parameters = new List<object> { className, methodName };
            if (propertyValues != null)
            {
                parameters.AddRange(propertyValues);
            }
            if (exception != null)
            {
                logger.Debug(exception, "{@className} -> {@methodName} " + template, parameters.ToArray());
                return;
            }
            logger.Debug("{@className} -> {@methodName} " + template, parameters.ToArray());
        }
    }
}
