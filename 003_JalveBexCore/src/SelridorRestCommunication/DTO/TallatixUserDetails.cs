/*
 * Maps a user's detail record from JSON: name, contact data, role, lock flag, policies, groups,
 * devices, service details and the source the user came from.
 */
using System.Collections.Generic;
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO
{
    public class TallatixUserDetails
    {
        /// <summary>
        /// Devices and Groups start empty, so a user whose payload has neither still has empty
        /// lists rather than null.
        /// </summary>
        public TallatixUserDetails()
        {
            Devices = new List<DeviceListRecordForUserDetails>();
            Groups = new List<NameAndGuidListRecord>();
        }

        [JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

        /// <summary>
        /// DefaultPolicy and Policy are separate references, each holding a name and a guid.
        /// </summary>
        [JsonProperty("defaultPolicy")]
        public NameAndGuidListRecord DefaultPolicy { get; set; }

        [JsonProperty("devices")]
        public List<DeviceListRecordForUserDetails> Devices { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("groups")]
        public List<NameAndGuidListRecord> Groups { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("locked")]
        public bool Locked { get; set; }

        [JsonProperty("pager")]
        public string Pager { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("policy")]
        public NameAndGuidListRecord Policy { get; set; }

        [JsonProperty("service")]
        public UserServiceDetails Service { get; set; }

        /// <summary>
        /// StringEnumConverter writes and reads source as the enum member's name, so renaming a
        /// UserSourceType member changes the JSON.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("source")]
        public UserSourceType Source { get; set; }
    }
}
