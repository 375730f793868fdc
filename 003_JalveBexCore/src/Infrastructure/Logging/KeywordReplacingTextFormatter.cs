/*
 * Renders each Serilog event with an inner formatter into a buffer, then replaces keywords
 * case-insensitively before writing to the real output. The whole line is rewritten, including
 * message, properties and exception text.
 */
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace JalveBex.Core.Infrastructure.Logging;

public sealed class KeywordReplacingTextFormatter : ITextFormatter
{
    private readonly ITextFormatter _textFormatter;

    private readonly Dictionary<string, string> _replacements = new()
    {
        { "selridor", "cloud" },
    };

    public KeywordReplacingTextFormatter()
    {
        // TaskId and ThreadId are read from event properties and render empty when an event lacks
        // them.
        const string outputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [taskId={TaskId}] [threadId={ThreadId}] {Message:lj}{NewLine}{Exception}";

        _textFormatter = new MessageTemplateTextFormatter(outputTemplate);
    }

    public KeywordReplacingTextFormatter(ITextFormatter inner, Dictionary<string, string> replacements)
    {
        _textFormatter = inner;
        // The supplied dictionary replaces the default entry rather than adding to it.
        _replacements = replacements;
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        using var buffWriter = new StringWriter();
        _textFormatter.Format(logEvent, buffWriter);
        var formattedOutput = buffWriter.ToString();

        // Replacements run in dictionary order, each on the previous result. With the default
        // entry, "SELRIDOR" becomes "cloud".
        var hiddenOutput = _replacements.Aggregate(formattedOutput, (current, kvp) =>
            current.Replace(kvp.Key, kvp.Value, StringComparison.OrdinalIgnoreCase));

        output.Write(hiddenOutput);
    }
}
