/*
 * Base route for service calls; const, so attribute arguments can use it.
 */
namespace JalveBex.Core.Selridor.Constants
{
    public static class Services
    {
        public const string BaseEndpoint = "agent/services";
    }
}
