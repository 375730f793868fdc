/*
 * Exception carrying only a message supplied by the caller about a site template.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class SiteTemplateException : Exception
{
    public SiteTemplateException(string message)
        : base(message)
    {
    }
}
