/*
 * Deletes sibling copies of the running app's extraction folder, for an app whose base directory
 * has the shape .../.net/<app name>/<folder containing '='>. When the base directory has that
 * shape, each other directory beside it with the same shape and app name is deleted recursively.
 * Any exception is logged and swallowed, so DeleteOldVersions never throws to its caller.
 */
using System.Reflection;
using JalveBex.Core.Infrastructure.Extensions;
using Serilog;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class CleanNetAssembliesHelper
{
    public static void DeleteOldVersions()
    {
        try
        {
            var appFolderPath = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            var appName = Assembly.GetEntryAssembly()?.GetName().Name ?? 
                          throw new InvalidOperationException("Can't get app name");
            
            if (!IsExtractedNetAppFolder(appName, appFolderPath)) return;
            
            var directories = Directory.GetDirectories(Path.GetDirectoryName(appFolderPath) ?? 
                                                       throw new InvalidOperationException($"Can't get parent path for folder '{appFolderPath}'"));

            foreach (var directory in directories)
            {
                if (directory == appFolderPath) continue;
                
                if (IsExtractedNetAppFolder(appName, directory))
                    Directory.Delete(directory, true);
            }
        }
        catch (Exception ex)
        {
            Log.Logger.ErrorWithSource(ex, "Can't remove old assemblies", 
                nameof(CleanNetAssembliesHelper), nameof(DeleteOldVersions));
        }
    }
    
    private static bool IsExtractedNetAppFolder(string appName, string path)
    {
        // A path with fewer than three segments makes the index-from-end access throw, and
        // DeleteOldVersions turns that into a log entry.
        var folders = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var last = folders[^1];
        var secondFromLast = folders[^2];
        var thirdFromLast = folders[^3];
        
        return last.Contains('=') && secondFromLast == appName && thirdFromLast == ".net";
    }
}
