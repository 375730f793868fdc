using Akka.Streams.Dsl;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Infrastructure.Helpers;
using JalveBex.Core.Selridor.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Infrastructure.Streams;

/// <summary>
/// Stream stages that drop the backing-store members (<see cref="IgnoreProperties"/>) from the
/// additional data of the items that pass, so that they are neither sent nor staged.
/// </summary>
public static class IgnorePropertiesStream
{
    /// <summary>
    /// For batches of items with their container (its guid is where they go), change and change key.
    /// </summary>
    public static Flow<IEnumerable<(ProtectedObjectDetails, T, Office365ChangeType, string)>, IEnumerable<(ProtectedObjectDetails, T, Office365ChangeType, string)>, NotUsed>
        IgnoreWithGuid<T>() where T : Entity
    {
        return Flow.Create<IEnumerable<(ProtectedObjectDetails, T, Office365ChangeType, string)>>()
            .Select(batch =>
            {
                var items = batch.ToList();
                foreach (var (_, item, _, _) in items)
                {
                    item.AdditionalData?.Remove(IgnoreProperties.BackingStore);
                    item.AdditionalData?.Remove(IgnoreProperties.InMemoryBackingStore);
                }

                return (IEnumerable<(ProtectedObjectDetails, T, Office365ChangeType, string)>)items;
            });
    }
}
