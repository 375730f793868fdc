// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>JSON (de)serialization of request and response bodies.</summary>
    public interface ISerializer
    {
        T DeserializeObject<T>(Stream stream);

        T DeserializeObject<T>(string inputString);

        string SerializeObject(object serializeableObject);
    }
}
