/*
 * Carries a group id and display name to Tallatix as JSON, writing only the attributed properties,
 * with GroupId named "guid".
 */
using JalveBex.Core.Infrastructure.Extensions;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestComunication.DTO.Request
{
    /// <summary>
    /// Request to create new group in tallatix.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class TallatixGroupRequest
    {
        public TallatixGroupRequest(string groupId, string displayName)
        {
            // The extension call is reached only when the argument is null; any non-null value,
            // even empty or whitespace, is stored unchanged.
            DisplayName = displayName ?? displayName.ThrowIfNullOrWhiteSpace(nameof(displayName));
            GroupId = groupId ?? groupId.ThrowIfNullOrWhiteSpace(nameof(groupId));
        }

        [JsonProperty(PropertyName = "guid", Required = Required.Always)]
        public string GroupId { get; }

        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; }
    }
}
