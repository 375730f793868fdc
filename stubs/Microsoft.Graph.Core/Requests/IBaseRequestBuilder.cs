// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
namespace Microsoft.Graph
{
    /// <summary>Builds request URLs one segment at a time.</summary>
    public interface IBaseRequestBuilder
    {
        IBaseClient Client { get; }

        string RequestUrl { get; }

        string AppendSegmentToRequestUrl(string urlSegment);
    }
}
