namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

/// <summary>
/// Exception - SharePoint site is inaccessible through API.
/// </summary>
public class TeamSiteUnavailableException : Exception
{
    public TeamSiteUnavailableException(string message, Exception internalException = null) 
        : base(message, internalException)
    {
    }
}
