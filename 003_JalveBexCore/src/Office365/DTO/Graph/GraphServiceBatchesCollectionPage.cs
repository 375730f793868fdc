/*
 * Collection page of Batch entities that adds nothing beyond the Graph base page.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class GraphServiceBatchesCollectionPage : CollectionPage<Batch>, IGraphServiceBatchesCollectionPage
    {
    }
}
