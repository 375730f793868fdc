using JalveBex.Core.Office365.TaskDetails;

namespace JalveBex.Core.Office365.Infrastructure.Helpers;

public static class OfficeTaskDetailsPath
{
    /// <summary>
    /// Gets path to restore.
    /// By default, it would return Office365 path, but in case of...
    /// move restore to another account without path. It would return root path (onedrive) or archive (exchange archive).
    /// </summary>
    /// <param name="task">Task to restore.</param>
    /// <returns>Office365 path or path suited for restore without path.</returns>
    public static string GetPathToRestore(in IOffice365TaskDetails task)
    {
        // Applies only when no path is given but an external destination email is set.
        if (IsRestoreToAnotherAccountWithoutPath(in task))
        {
            // Feature names must match exactly; any other feature falls back to an empty path.
            // Example: empty Path, destination email set, "ONEDRIVE RESTORE" gives "/".
            return task.FeatureName switch
            {
                "ONEDRIVE RESTORE" => "/",
                "EXCHANGE ARCHIVE MAILBOX RESTORE" => "/archive",
                _ => string.Empty
            };
        }

        // A null path becomes empty, so callers never get null.
        return task.Options.Path ?? string.Empty;
    }

    /// <summary>
    /// True only for the two Exchange mailbox features when restoring to another account without a
    /// path. Every other case returns false.
    /// </summary>
    public static bool ShouldExcludePath(in IOffice365TaskDetails task)
    {
        if (IsRestoreToAnotherAccountWithoutPath(in task))
        {
            return task.FeatureName switch
            {
                "EXCHANGE MAILBOX RESTORE" => true,
                "EXCHANGE ARCHIVE MAILBOX RESTORE" => true,
                _ => false
            };
        }

        return false;
    }

    /// <summary>
    /// Whitespace-only values count as missing for both checks.
    /// </summary>
    private static bool IsRestoreToAnotherAccountWithoutPath(in IOffice365TaskDetails task) =>
        string.IsNullOrWhiteSpace(task.Options.Path) && !string.IsNullOrWhiteSpace(task.Options.DestinationExternalEmail);
}
