/*
 * Per-task options: source path, container, destination, deletion, overwrite and full-backup
 * flags, an optional point in time and a restore include list.
 */
using System.Collections.Generic;

namespace JalveBex.Core.Selridor
{
    public interface ITaskOptions
    {
        string Path { get; }
        string Container { get; }
        string Destination { get; }

        bool Deleted { get; }
        bool Overwrite { get; }
        bool ForceFullBackup { get; }
        long? PointInTime { get; }
        List<string> IncludeInRestore { get; }
    }
}
