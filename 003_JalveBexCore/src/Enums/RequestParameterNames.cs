/*
 * Names of the parameters a task request can carry, such as restore destinations, include and
 * exclude lists and point in time.
 */
namespace JalveBex.Core.Enums
{
    public enum RequestParameterNames
    {
        /// <summary>
        /// No explicit values, so each member's number is its position; inserting a member shifts
        /// all later numbers.
        /// </summary>
        Container,
        Deleted,
        DestinationAccountMail,
        DestinationSharePointDocumentLibrary,
        DestinationSharePointList,
        DestinationSharePointPage,
        ExcludeFromRestore,
        ForceFullBackup,
        IncludeInRestore,
        Overwrite,
        Path,
        PointInTime,
        DestinationTeamsChannel,
        DestinationTeamsTabs,
        DestinationTeamsMessage,
        DestinationTeamsDocumentLibrary,
        DestinationTeamsList,
        DestinationPageLibrary
    }
}
