/*
 * Group request body set once through the constructor and exposed through getter-only properties.
 * Each argument is stored as given when not null, so an empty or whitespace string passes through
 * unchanged. Only a null argument reaches ThrowIfNullOrWhiteSpace, and its result is stored.
 * GroupId is sent under "externalSourceId".
 */
using JalveBex.Core.Infrastructure.Extensions;
using Newtonsoft.Json;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SharePointGroupRequest
    {
        public SharePointGroupRequest(string groupId, string displayName, string serviceConfigGuid)
        {
            DisplayName = displayName ?? displayName.ThrowIfNullOrWhiteSpace(nameof(displayName));
            GroupId = groupId ?? groupId.ThrowIfNullOrWhiteSpace(nameof(groupId));
            ServiceConfigGuid = serviceConfigGuid ?? serviceConfigGuid.ThrowIfNullOrWhiteSpace(nameof(serviceConfigGuid));
        }

        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string GroupId { get; }

        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string DisplayName { get; }

        [JsonProperty(PropertyName = "serviceConfig", Required = Required.Always)]
        public string ServiceConfigGuid { get; }
    }
}
