/*
 * Gives a token string and reports whether it has expired.
 */
namespace JalveBex.Core.Office365.Infrastructure.AzureAuth;

public interface ICertAuthenticationHelper
{
    string GetAuthenticationToken();
    bool IsTokenExpired();
}
