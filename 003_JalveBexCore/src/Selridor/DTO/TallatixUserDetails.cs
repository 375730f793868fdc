/*
 * JSON record of a user's full details: contact fields, role, lock flag, source, default policy
 * and policy, groups, the user's devices, and one service with its features. Devices and Groups
 * start as empty lists so an instance built in code can take entries at once.
 */
using JalveBex.Core.Selridor.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Selridor.DTO
{
    public class TallatixUserDetails
    {
        public TallatixUserDetails()
        {
            Devices = new List<DeviceListRecordForUserDetails>();
            Groups = new List<NameAndGuidListRecord>();
        }

        [JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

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

        /// <summary>
        /// The service details carry their own feature list, which also starts empty.
        /// </summary>
        [JsonProperty("service")]
        public UserServiceDetails Service { get; set; }

        /// <summary>
        /// Source is read and written by enum member name through StringEnumConverter.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("source")]
        public UserSourceType Source { get; set; }
    }
}
