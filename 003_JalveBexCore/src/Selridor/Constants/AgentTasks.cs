/*
 * Route text for agent task calls: one base path plus short segments with no slashes, so a joined
 * path needs separators added.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class AgentTasks
{
    public static readonly string BaseEndpoint = "agent/tasks";

    public static readonly string Logs = "logs";

    public static readonly string Next = "next";

    public static readonly string OptionalProperties = "optional-properties";

    public static readonly string Progress = "progress";

    public static readonly string Settings = "settings";

    public static readonly string State = "state";

    /// <summary>
    /// Unlike the other segments here, this is a full path from the agent root.
    /// </summary>
    public static readonly string AsyncJob = "agent/async-job";
}
