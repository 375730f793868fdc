/*
 * Endpoint suffix and container name for the Azure blob provider, plus a shared Default whose
 * endpoint is core.windows.net and whose container starts null.
 */
namespace JalveBex.Core.Office365.Providers.StorageProviders.AzureBlob;

public class AzureBlobOptional
{
    public static readonly AzureBlobOptional Default = new();

    public string Endpoint { get; } = "core.windows.net";
    public AzureBlobOptional(string container, string endpoint)
    {
        // A null or empty endpoint falls back to Default's value, so passing "" yields
        // core.windows.net.
        Endpoint = string.IsNullOrEmpty(endpoint) ? Default.Endpoint : endpoint;
        Container = container;
    }

    private AzureBlobOptional()
    {
    }

    public string Container { get; set; }
}
