/*
 * Describes a group for the Selridor API from constructor arguments, and only the attributed
 * properties are serialized. Every property except Email is get-only, so the other values are
 * fixed once the object is constructed.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Selridor.DTO.Request
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Office365GroupRequest
    {
        public Office365GroupRequest(string? groupGuid, string? displayName, string? email, string? serviceConfigGuid,
            List<string>? members = null, bool teamsGroup = false)
        {
            GroupGuid = groupGuid;
            DisplayName = displayName;
            ServiceConfigGuid = serviceConfigGuid;
            TeamsGroup = teamsGroup;

            Members = members;
            Email = email;
        }

        /// <summary>
        /// The group guid is sent as externalSourceId. Required.Always makes serialization throw if
        /// it is null, and the same holds for displayName, serviceConfig and teamsGroup.
        /// </summary>
        [JsonProperty(PropertyName = "externalSourceId", Required = Required.Always)]
        public string? GroupGuid { get; }

        [JsonProperty(PropertyName = "displayName", Required = Required.Always)]
        public string? DisplayName { get; }

        [JsonProperty(PropertyName = "serviceConfig", Required = Required.Always)]
        public string? ServiceConfigGuid { get; }

        [JsonProperty(PropertyName = "teamsGroup", Required = Required.Always)]
        public bool TeamsGroup { get; }

        /// <summary>
        /// Members is null when the caller passes no list, and it is then written as JSON null.
        /// </summary>
        [JsonProperty(PropertyName = "members")]
        public List<string>? Members { get; }

        [JsonProperty(PropertyName = "email")]
        public string? Email { get; set; }
    }
}
