/*
 * Has a bare form, and a form that names the site id in brackets and can wrap an inner exception.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class SiteNotFoundException : Exception
{
    public SiteNotFoundException()
    {
    }

    public SiteNotFoundException(string siteId, Exception innerException = null) : base($"Site [{siteId}] not found.", innerException)
    {
    }
}
