/*
 * Describes a user from JSON with contact fields, a lock flag, a company role, devices, groups, a
 * default policy and a policy, service details, and the source of the account.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestComunication.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace JalveBex.Core.SelridorRestComunication.DTO
{
    public class TallatixUserDetails
    {
        /// <summary>
        /// Devices and Groups start empty, so a response that omits them gives empty lists instead
        /// of null.
        /// </summary>
        public TallatixUserDetails()
        {
            Devices = new List<DeviceListRecordForUserDetails>();
            Groups = new List<NameAndGuidListRecord>();
        }

        [Newtonsoft.Json.JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

        /// <summary>
        /// DefaultPolicy and Policy come from separate keys. Each is a name-and-guid record and
        /// stays null when its key is absent.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("defaultPolicy")]
        public NameAndGuidListRecord DefaultPolicy { get; set; }

        [Newtonsoft.Json.JsonProperty("devices")]
        public List<DeviceListRecordForUserDetails> Devices { get; set; }

        [Newtonsoft.Json.JsonProperty("email")]
        public string Email { get; set; }

        [Newtonsoft.Json.JsonProperty("firstName")]
        public string FirstName { get; set; }

        [Newtonsoft.Json.JsonProperty("groups")]
        public List<NameAndGuidListRecord> Groups { get; set; }

        [Newtonsoft.Json.JsonProperty("guid")]
        public string Guid { get; set; }

        [Newtonsoft.Json.JsonProperty("lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// A missing locked key leaves this value false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("locked")]
        public bool Locked { get; set; }

        [Newtonsoft.Json.JsonProperty("pager")]
        public string Pager { get; set; }

        [Newtonsoft.Json.JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("policy")]
        public NameAndGuidListRecord Policy { get; set; }

        [Newtonsoft.Json.JsonProperty("service")]
        public UserServiceDetails Service { get; set; }

        /// <summary>
        /// StringEnumConverter maps the source to and from the enum member's name instead of its
        /// number.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("source")]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserSourceType Source { get; set; }
    }
}
