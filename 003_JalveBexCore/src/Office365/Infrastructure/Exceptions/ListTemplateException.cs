/*
 * Exception carrying only a message supplied by the caller about a list template.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class ListTemplateException : Exception
{
    public ListTemplateException(string message)
        : base(message)
    {
    }
}
