/*
 * Holds a group's optional id, display name and owner, with no JSON attributes applied.
 */
using JalveBex.Core.Infrastructure.Feature;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

public class GroupMetadata : IMetadata
{
    public string? Id { get; set; }
    public string DisplayName { get; set; }
    public string Owner { get; set; }
}
