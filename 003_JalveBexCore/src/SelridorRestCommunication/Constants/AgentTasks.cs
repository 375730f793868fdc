/*
 * Path fragments for agent task endpoints: BaseEndpoint plus single segments such as next or
 * progress, while AsyncJob holds a two-segment path of its own.
 */
namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    public static class AgentTasks
    {
        public static readonly string BaseEndpoint = "agent/tasks";

        public static readonly string Logs = "logs";
        public static readonly string Next = "next";
        public static readonly string OptionalProperties = "optional-properties";
        public static readonly string Progress = "progress";
        public static readonly string Settings = "settings";
        public static readonly string State = "state";
        public static readonly string AsyncJob = "agent/async-job";

    }
}
