/*
 * Builds the JSON body for creating a private channel, with a display name, a description, a
 * membership type and a list of members that starts empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Graph
{
    public class CreatePrivateChannelRequest
    {
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "membershipType")]
        public string MembershipType { get; set; }

        [JsonProperty(PropertyName = "members")]
        public List<AddMember> Members { get; set; } = [];
    }

    public class AddMember
    {
        [JsonProperty(PropertyName = "@odata.type")]
        public string OdataType { get; set; } = "#microsoft.graph.aadUserConversationMember";

        private string _userODataBind = null;
        [JsonProperty(PropertyName = "user@odata.bind")]
        public string UserId { 
            get => "https://graph.microsoft.com/v1.0/users('" + _userODataBind + "')"; 
            set => _userODataBind = value;
        }

        [JsonProperty(PropertyName = "roles")]
        public ICollection<string> Roles { get; set; } = new List<string>();
    }
}
