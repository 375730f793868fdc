/*
 * Base route for protected object versions and two slash-free segments; joining either to the base
 * needs a separator.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class ProtectedObjectVersions
{
    public static readonly string BaseEndpoint = "agent/protected-object-versions";

    public static readonly string Content = "content";

    public static readonly string DataVerificationStatus = "data-verification-status";
}
