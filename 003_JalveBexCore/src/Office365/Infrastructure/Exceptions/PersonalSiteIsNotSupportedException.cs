/*
 * Rejects a personal site and quotes the site's URL in the exception message.
 */
namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class PersonalSiteIsNotSupportedException : Exception
{
    public PersonalSiteIsNotSupportedException(string siteUrl) : base($"Personal site '{siteUrl}' is not supported")
    {
    }
}
