/*
 * Endpoint path for protected object versions, plus segments for version content and data
 * verification status.
 */
namespace JalveBex.Core.SelridorRestCommunication.Constants
{
    public static class ProtectedObjectVersions
    {
        public static readonly string BaseEndpoint = "protected-object-versions";

        public static readonly string Content = "content";

        public static readonly string DataVerificationStatus = "data-verification-status";
    }
}
