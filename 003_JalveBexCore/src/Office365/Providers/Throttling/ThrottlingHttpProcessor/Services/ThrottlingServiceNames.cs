/*
 * Names the throttling services, with Default as the zero value.
 */
namespace JalveBex.Core.Office365.Providers.Throttling.ThrottlingHttpProcessor.Services
{
    public enum ThrottlingServiceNames
    {
        Default=0,
        DefaultGraph=1,
    }
}
