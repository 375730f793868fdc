/*
 * Treats a Graph entity as removed when its additional data has an "@removed" key, matched without
 * regard to case, or a value whose text contains "@removed". Null additional data gives false.
 */
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Extension;

public static class EntityExtensions
{
    public static bool IsRemoved(this Entity entity)
    {
        return entity.AdditionalData?.Any(k =>
            k.Key.Equals("@removed", StringComparison.InvariantCultureIgnoreCase) ||
            (k.Value != null && k.Value.ToString().Contains("@removed"))) ?? false;
    }
}
