namespace JalveBex.Core.Office365.Features.Base;

/// <summary>
/// The entry of an item that is kept (e.g. its newest change in a batch) and the other entries of
/// the same item.
/// </summary>
public sealed record ItemWithDuplicates<TItem, TDuplicates>(TItem Item, TDuplicates Duplicates);
