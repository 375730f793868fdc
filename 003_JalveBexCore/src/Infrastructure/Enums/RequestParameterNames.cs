/*
 * Names for the parameters a request can carry, covering restore destinations, include and exclude
 * lists, overwrite, and the Deleted, PointInTime and ForceFullBackup options.
 */
namespace JalveBex.Core.Infrastructure.Enums
{
    /// <summary>
    /// Values run from 0 to 17 without gaps.
    /// </summary>
    public enum RequestParameterNames
    {
        Container = 0,
        Deleted = 1,
        DestinationAccountMail = 2,
        DestinationSharePointDocumentLibrary = 3,
        DestinationSharePointList = 4,
        DestinationSharePointPage = 5,
        ExcludeFromRestore = 6,
        ForceFullBackup = 7,
        IncludeInRestore = 8,
        Overwrite = 9,
        Path = 10,
        PointInTime = 11,
        DestinationTeamsChannel = 12,
        DestinationTeamsTabs = 13,
        DestinationTeamsMessage = 14,
        DestinationTeamsDocumentLibrary = 15,
        DestinationTeamsList = 16,
        DestinationPageLibrary = 17,
    }
}
