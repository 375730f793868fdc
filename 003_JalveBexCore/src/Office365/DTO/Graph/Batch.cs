/*
 * Graph entity type for batch items, adding no members of its own.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class Batch : Entity
    {
    }
}
