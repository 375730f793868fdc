/*
 * Reads the version of the process's entry assembly.
 */
using System.Reflection;

namespace JalveBex.Core.Infrastructure.Helpers;

public class AssemblyInfoHelper
{
    public static Version? GetVersion()
    {
        return Assembly.GetEntryAssembly().GetName().Version;
    }
}
