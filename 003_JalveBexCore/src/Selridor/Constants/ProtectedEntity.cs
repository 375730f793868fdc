/*
 * Base route for protected-entity calls; static readonly, so attribute arguments and switch labels
 * can't use it.
 */
namespace JalveBex.Core.Selridor.Constants;

public static class ProtectedEntity
{
    public static readonly string BaseEndpoint = "agent/protected-entity";
}
