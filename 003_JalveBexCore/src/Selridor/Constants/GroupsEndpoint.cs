/*
 * Relative server route pieces for Teams and group protected entities, plus the undelete segment.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class GroupsEndpoint
    {
        public const string BaseEndpointForTeams = "agent/protected-entity/teams";
        public const string BaseEndpointForGroups = "agent/protected-entity/group";
        public const string Undelete = "undelete";
    }
}
