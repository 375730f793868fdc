/*
 * Pairs a change type with the container and item it concerns. Items starts as an empty list, so
 * it is not null after construction.
 */
using JalveBex.Core.Office365.Enums;

namespace JalveBex.Core.Office365.DTO;

public class Office365ItemChange<ItemType, ContainerType> where ItemType : class where ContainerType : class
{
    public Office365ChangeType ChangeType { get; set; }
    public required ContainerType Container { get; set; }
    public required ItemType Item { get; set; }
    public List<ItemType> Items { get; set; } = new();
}
