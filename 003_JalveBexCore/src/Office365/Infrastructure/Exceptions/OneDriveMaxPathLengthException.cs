namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

/// <summary>
/// Exception for every file outside of max allowed path length.
/// OneDrive specific: https://support.microsoft.com/en-us/office/restrictions-and-limitations-in-onedrive-and-sharepoint-64883a5d-228e-48f5-b3d2-eb39e07630fa#pathlengthlimits
/// SharePoint Server OnPremise: https://learn.microsoft.com/en-us/sharepoint/install/planning-for-a-large-scale-sharepoint-2013-deployment
/// </summary>
public class OneDriveMaxPathLengthException : Exception
{
    /// <summary>
    /// Keeps the object id so callers can report which item failed.
    /// </summary>
    public OneDriveMaxPathLengthException(string protectedObjectId)
        : base($"OneDrive object filename is too long for object '{protectedObjectId}'")
    {
        ProtectedObjectId = protectedObjectId;
    }

    public string ProtectedObjectId { get; }
}
