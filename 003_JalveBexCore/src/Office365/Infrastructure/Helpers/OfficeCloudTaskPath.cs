using JalveBex.Core.Tasks;

namespace JalveBex.Core.Office365.Infrastructure.Helpers;

/// <summary>
/// <see cref="OfficeTaskDetailsPath"/> for the tasks of the main line (<see cref="ICloudTask"/>).
/// </summary>
public static class OfficeCloudTaskPath
{
    /// <summary>
    /// The task's path; a restore to another account without a path goes to the root path (onedrive)
    /// or to "/archive" (exchange archive).
    /// </summary>
    public static string GetPathToRestore(ICloudTask task)
    {
        if (string.IsNullOrWhiteSpace(task.Options.Path) && !string.IsNullOrWhiteSpace(task.Options.DestinationExternalEmail))
        {
            return task.FeatureName switch
            {
                "ONEDRIVE RESTORE" => "/",
                "EXCHANGE ARCHIVE MAILBOX RESTORE" => "/archive",
                _ => string.Empty
            };
        }

        return task.Options.Path ?? string.Empty;
    }
}
