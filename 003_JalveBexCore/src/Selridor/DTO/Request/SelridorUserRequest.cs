/*
 * JSON request body describing a user: contact fields, role, default policy, groups, purpose,
 * service config and the id of an external source. The email is required and fixed at
 * construction, while callers set the other fields afterwards.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.DTO;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class SelridorUserRequest
    {
        /// <summary>
        /// Rejects a null or empty email with ArgumentException, but an email made only of
        /// whitespace passes. Groups starts empty so callers can append groups directly.
        /// </summary>
        public SelridorUserRequest(string userEmail, string externalSourceId)
        {
            if (string.IsNullOrEmpty(userEmail))
                throw new ArgumentException("User must have valid email address.");

            Email = userEmail;
            ExternalSourceId = externalSourceId;
            Groups = new List<NameAndGuidListRecord>();
        }

        [JsonProperty("companyRole")]
        public string CompanyRole { get; set; }

        [JsonProperty("defaultPolicy")]
        public NameAndGuidListRecord DefaultPolicy { get; set; }

        [JsonProperty("email")]
        public string Email { get; private set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("groups")]
        public List<NameAndGuidListRecord> Groups { get; set; }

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
        /// Written as the enum member name through StringEnumConverter.
        /// </summary>
        [JsonProperty("userPurpose")]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserPurpose UserPurpose { get; set; }

        [JsonProperty("externalSourceId")]
        public string ExternalSourceId { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so with default settings Newtonsoft still writes it under
        /// the name CreateDate.
        /// </summary>
        public DateTime? CreateDate { get; set; }
    }
}
