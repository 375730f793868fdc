/*
 * URL segments for protected entities: one root with the agent/ prefix, one without, plus metadata
 * and undelete.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class ProtectedEntityEndpoint
    {
        public const string BaseAgentEndpoint = "agent/protected-entity";
        public const string BaseEndpoint = "protected-entity";
        public const string Metadata = "metadata";
        public const string Undelete = "undelete";
    }
}
