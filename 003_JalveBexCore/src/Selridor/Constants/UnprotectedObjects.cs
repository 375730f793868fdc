/*
 * Base route for unprotected object calls; static readonly, not a compile-time constant.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class UnprotectedObjects
{
    public static readonly string BaseEndpoint = "agent/unprotected-objects";
}
