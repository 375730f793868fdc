/*
 * Two const base routes under the protected-entity path: one for teams, one for groups.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class Groups
{
    public const string BaseEndpointForTeams = "agent/protected-entity/teams";
    public const string BaseEndpointForGroups = "agent/protected-entity/group";
}
