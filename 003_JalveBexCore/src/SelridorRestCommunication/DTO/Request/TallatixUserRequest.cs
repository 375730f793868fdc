/*
 * User creation body. The constructor demands a non-empty email, stores the given id as Guid, and
 * starts with no groups. The remaining fields are set afterwards and sent under their camel-case
 * keys, with null values written out as null.
 */
using JalveBex.Core.DTO;
using System;
using System.Collections.Generic;
using JalveBex.Core.Office365.DTO.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.SelridorRestCommunication.DTO.Request
{
    public class TallatixUserRequest
    {
        public TallatixUserRequest(string userEmail, string userId)
        {
            if (string.IsNullOrEmpty(userEmail))
            {
                // Both null and an empty string throw; a whitespace-only email still passes.
                throw new ArgumentException("User must have valid email address.");
            }

            this.Email = userEmail;
            this.Guid = userId;
            Groups = new List<NameAndGuidListRecord>();
        }

        [JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

        [JsonProperty("defaultPolicy")]
        public NameAndGuidListRecord DefaultPolicy { get; set; }

        /// <summary>
        /// Set only through the constructor, so the email cannot change after creation.
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; private set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("groups")] 
        public List<NameAndGuidListRecord> Groups { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("pager")]
        public string Pager { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("serviceConfig")]
        public string ServiceConfig { get; set; }

        /// <summary>
        /// Written as the enum member's name rather than its number, via StringEnumConverter.
        /// </summary>
        [JsonProperty("userPurpose")]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserPurpose UserPurpose { get; set; }
    }
}
