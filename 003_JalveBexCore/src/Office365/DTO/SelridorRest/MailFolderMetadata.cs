/*
 * Describes a mail folder by an optional sorting priority, a display name and an optional
 * well-known name. All three are set through the primary constructor and serialized under
 * camel-case keys.
 */
using JalveBex.Core.Infrastructure.Feature;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.SelridorRest;

public class MailFolderMetadata(ushort? sortingPriority, string displayName, string? wellKnownName) : IMetadata
{
    [JsonProperty("sortingPriority")]
    public ushort? SortingPriority { get; set; } = sortingPriority;

    [JsonProperty("displayName")]
    public string DisplayName { get; set; } = displayName;

    [JsonProperty("wellKnownName")]
    public string? WellKnownName { get; set; } = wellKnownName;
}
