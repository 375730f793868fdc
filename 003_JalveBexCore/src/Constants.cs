/*
 * Holds two shared strings: the agent's properties file name and the path separator.
 */
namespace JalveBex.Core
{
    public static class Constants
    {
        public const string AgentConfigFileName = "jalvebex.properties";
        public const string PathSeparator = "/";
    }
}
