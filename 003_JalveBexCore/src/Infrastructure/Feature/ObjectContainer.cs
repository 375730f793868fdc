/*
 * Holds two concurrent dictionaries of Microsoft Graph entities keyed by string, both null until
 * assigned, plus a sequence of synchronized containers that starts as an empty list.
 */
using System.Collections.Concurrent;
using JalveBex.Core.Selridor.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Infrastructure.Feature;

public class ObjectContainer<TCloudItem> where TCloudItem : Entity
{
    public ConcurrentDictionary<string, TCloudItem>? UnprotectedItems { get; set; }

    public ConcurrentDictionary<string, TCloudItem>? ProtectedItems { get; set; }
        
    public IEnumerable<ProtectedObjectDetails>? SynchronizedContainers { get; set; } = new List<ProtectedObjectDetails>();
}
