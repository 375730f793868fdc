// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>
    /// Outcome of a slice or of a whole upload: the created item (or its Location) once the last
    /// slice is accepted, otherwise the updated session.
    /// </summary>
    public class UploadResult<T>
    {
        public IUploadSession UploadSession { get; set; }

        public T ItemResponse { get; set; }

        public Uri Location { get; set; }

        public bool UploadSucceeded => ItemResponse != null || Location != null;
    }
}
