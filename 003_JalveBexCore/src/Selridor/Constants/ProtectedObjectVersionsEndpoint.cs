/*
 * Holds the relative route of the protected-object-versions endpoint plus two path segments,
 * content and data verification status.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class ProtectedObjectVersionsEndpoint
    {
        public static readonly string BaseEndpoint = "agent/protected-object-versions";
        public static readonly string Content = "content";
        public static readonly string DataVerificationStatus = "data-verification-status";
    }
}
