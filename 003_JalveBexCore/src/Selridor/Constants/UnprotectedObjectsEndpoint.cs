/*
 * Holds the relative route used as the base for unprotected-objects calls.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class UnprotectedObjectsEndpoint
{
    public static readonly string BaseEndpoint = "agent/unprotected-objects";
}
