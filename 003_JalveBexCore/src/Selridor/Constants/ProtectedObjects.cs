/*
 * Route text for protected object calls: one base path under the agent root and thirteen
 * slash-free segments. Each is a static readonly string rather than a const, so none can be used
 * in attribute arguments or switch case labels, and joining any segment to the base needs an added
 * separator.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class ProtectedObjects
{
    public static readonly string BaseEndpoint = "agent/protected-objects";

    public static readonly string Versions = "versions";

    /// <summary>
    /// Temp and SubmitTemp carry different text, so each names a separate route.
    /// </summary>
    public static readonly string Temp = "temp";

    public static readonly string SubmitTemp = "submit-temp";

    public static readonly string Async = "async";

    public static readonly string DeleteTaskProcessing = "delete-task-processing";

    public static readonly string ExternalSourceId = "external-source-id";

    public static readonly string Move = "move";

    public static readonly string ChildrenWithVersion = "children-with-versions";

    public static readonly string CountRecursive = "count-recursive";

    public static readonly string Children = "children";

    public static readonly string DataProtector = "data-protector";

    public static readonly string WithDirectory = "with-directory";

    public static readonly string EventOccurrence = "event-occurrence";
}
