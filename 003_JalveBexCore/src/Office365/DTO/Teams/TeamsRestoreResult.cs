/*
 * Pairs a restored Graph entity container with its version string and whether the restore
 * succeeded, all fixed at construction.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Teams;

public class TeamsRestoreResult<T> where T : Entity
{
    public TeamsRestoreResult(string version, T container, bool restored)
    {
        Version = version;
        Container = container;
        Restored = restored;
    }

    public string Version { get; }

    public T Container { get; }

    public bool Restored { get; }
}
