/*
 * User reference inside a migrated chat identity. userIdentityType defaults to "aadUser", so
 * callers only need to set the id and display name.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Teams
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class MigrationChatUser
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "userIdentityType")]
        public string UserIdentityType { get; set; } = "aadUser";
    }
}
