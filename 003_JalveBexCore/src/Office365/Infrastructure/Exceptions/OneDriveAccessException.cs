namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

/// <summary>
/// Exception with not access rights.
/// https://learn.microsoft.com/en-us/graph/errors#error-resource
/// </summary>
public class OneDriveAccessException : Exception
{
    public OneDriveAccessException(string userId)
        : base($"The user {userId} does not have access to OneDrive")
    {
    }
}
