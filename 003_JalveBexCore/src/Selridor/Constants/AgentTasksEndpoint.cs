/*
 * URL segments for agent task requests. BaseEndpoint and AsyncJob are roots starting with agent/,
 * and every other value is a single segment with no slash, so joining them needs a separator.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class AgentTasksEndpoint
    {
        public const string BaseEndpoint = "agent/tasks";
        public const string Logs = "logs";
        public const string Next = "next";
        public const string OptionalProperties = "optional-properties";
        public const string Progress = "progress";
        public const string Settings = "settings";
        public const string State = "state";
        public const string AsyncJob = "agent/async-job";
        public const string ConvertToForceFullBackup = "convert-to-force-full-backup";
    }
}
